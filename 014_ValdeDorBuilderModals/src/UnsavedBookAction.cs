namespace ValdeDor.Builder.Modals
{
    public enum UnsavedBookAction
    {
        Quit,
        StartNewBook,
        OpenAnotherBook,
        ReturnHome,
    }
}
