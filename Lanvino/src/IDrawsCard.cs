using System.Drawing;

namespace Lanvino
{
    /// <summary>A view whose card other views keep clear of: where the card's body goes for this settle, or null.</summary>
    internal interface IDrawsCard
    {
        RectangleF? CardBody(OverlayContext ctx);
    }
}
