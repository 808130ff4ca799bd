namespace Pritatec
{
    /// <summary>
    /// Receives a held Grabbable entering, leaving and being released over this object's
    /// colliders.
    /// </summary>
    public interface IGrabbableDragOverHandler
    {
        void OnGrabbableHoverEnter(SYLERIX_Controller controller, Grabbable grabbable);
        void OnGrabbableHoverExit(SYLERIX_Controller controller, Grabbable grabbable);
        void OnGrabbableHoverRelease(SYLERIX_Controller controller, Grabbable grabbable);
    }
}
