/*
 * Declares how an anchored element was placed in a frame.
 */
namespace Lanvino
{
    public enum PlaceKind { Visible, OffScreen, Hidden }
}
