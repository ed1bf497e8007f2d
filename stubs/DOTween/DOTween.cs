// Stand-in for DOTween (DG.Tweening). The project only imports the namespace and starts no tween, so
// nothing of the engine is needed here.
namespace DG.Tweening
{
    public static class DOTween
    {
    }
}
