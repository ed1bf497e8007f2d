/*
 * Declares four actions, Quit, CreateNewBook, OpenAnotherBook and LeaveForHome, numbered 0 to 3 in
 * that order.
 */
namespace ValdeDor.Builder.Modals
{
    public enum UnsavedBookAction
    {
        Quit,
        CreateNewBook,
        OpenAnotherBook,
        LeaveForHome,
    }
}
