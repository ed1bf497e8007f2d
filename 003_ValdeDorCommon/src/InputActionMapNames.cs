/// <summary>
/// Keeps the names of the pause-menu and player input action maps as string constants.
/// </summary>
public static class InputActionMapNames
{
    public const string PauseMenuActionMap = "Pause Menu";

    public const string PlayerActionMap = "Player Actions";
}
