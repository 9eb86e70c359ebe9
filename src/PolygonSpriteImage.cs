using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Sprites;
namespace Princess
{
/// <summary>
/// Draws the sprite's own polygon mesh instead of a quad when it has more than four vertices.
/// </summary>
public class PolygonSpriteImage : Image
{
    protected override void OnPopulateMesh(VertexHelper toFill)
    {
        if (overrideSprite == null)
        {
            base.OnPopulateMesh(toFill);
            return;
        }

        // get the UI colour
        Color32 color32 = color;

        // get the sprite vertexes and check the number of verts has been set in the editor
        Vector2[] verts = overrideSprite.vertices;

        // if there are only 4 verts, it will render a box shaped simple sprite
        if (verts.Length <= 4)
        {
            base.OnPopulateMesh(toFill);
            return;
        }

        var rect = GetDrawingDimensions(preserveAspect);

        // get the scale for x and y
        var size = new Vector2(rect.z - rect.x, rect.w - rect.y);
        // Scales sprite-space vertices to the drawn rect. This assumes the sprite pivot lines up
        // with the rect pivot, since no offset is added.
        var scaleVal = new Vector2(size.x / overrideSprite.bounds.size.x, size.y / overrideSprite.bounds.size.y);

        // get the sprite UV's
        Vector2[] UVs = overrideSprite.uv;

        // we need to clear the vertices so that it doesn't draw a simple box shape sprite

        toFill.Clear();
        for (int i = 0; i < verts.Length; i++)
        {
            // verts need to be scaled according to the x and y values
            Vector2 vert = new Vector2(verts[i].x * scaleVal.x, verts[i].y * scaleVal.y);

            // sprite.uv is indexed the same way as sprite.vertices.
            Vector2 uv = UVs[i];

            // add the vert to the vert helper
            toFill.AddVert(vert, color32, uv);
        }
        // finally we add the triangles - from what I can see these are done in sequential order
        ushort[] tris = overrideSprite.triangles;
        for (int i = 0; i < tris.Length; i += 3)
        {
            // Sprite triangle indices point into the vertex order added above.
            toFill.AddTriangle(tris[i], tris[i + 1], tris[i + 2]);
        }
    }

    /// <summary>
    /// Returns the drawn rect as (xMin, yMin, xMax, yMax), with sprite padding taken off.
    /// </summary>
    Vector4 GetDrawingDimensions(bool shouldPreserveAspect)
    {

        var padding = overrideSprite == null ? Vector4.zero : DataUtility.GetPadding(overrideSprite);
        var size = overrideSprite == null ? Vector2.zero : new Vector2(overrideSprite.rect.width, overrideSprite.rect.height);

        Rect r = GetPixelAdjustedRect();

        int spriteW = Mathf.RoundToInt(size.x);
        int spriteH = Mathf.RoundToInt(size.y);

        // Padding as fractions of the sprite size. Example: 10 px left padding on a 100 px sprite
        // gives 0.1.
        var v = new Vector4(
                padding.x / spriteW,
                padding.y / spriteH,
                (spriteW - padding.z) / spriteW,
                (spriteH - padding.w) / spriteH);

        if (shouldPreserveAspect && size.sqrMagnitude > 0.0f)
        {
            var spriteRatio = size.x / size.y;
            var rectRatio = r.width / r.height;

            // Shrinks the rect along one axis to fit the sprite's aspect ratio, placing the
            // leftover space by the pivot.
            if (spriteRatio > rectRatio)
            {
                var oldHeight = r.height;
                r.height = r.width * (1.0f / spriteRatio);
                r.y += (oldHeight - r.height) * rectTransform.pivot.y;
            }
            else
            {
                var oldWidth = r.width;
                r.width = r.height * spriteRatio;
                r.x += (oldWidth - r.width) * rectTransform.pivot.x;
            }
        }

        v = new Vector4(
            r.x + r.width * v.x,
            r.y + r.height * v.y,
            r.x + r.width * v.z,
            r.y + r.height * v.w
        );

        return v;
    }
}
}
