/*
 * Lists the three modes a panel can be in: move, scale or rotate.
 */
namespace Modalities.Content.HudEditor
{
    public enum PanelMode
    {
        Move,
        Scale,
        Rotate
    }
}
