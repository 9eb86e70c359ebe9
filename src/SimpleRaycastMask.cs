using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// UI Raycast will only be processed inside RectTransform. This will cancel each raycast out of source image bounds.
/// </summary>
[RequireComponent (typeof(RectTransform))]
public class SimpleRaycastMask : MonoBehaviour, ICanvasRaycastFilter{

    /// <summary>
    /// Clicks on this object count only when they land inside _image's rect.
    /// </summary>
    public Image _image;

    public bool IsRaycastLocationValid (Vector2 sp, Camera eventCamera){

        if(_image == null)
            return false;

        RectTransform rt = (RectTransform)_image.transform;
        Vector2 local;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, sp, eventCamera, out local);

        Rect r = rt.rect;

        // Only Simple images are tested; any other image type, or no image, blocks every raycast.
        switch(_image.type){
            case Image.Type.Simple:
                if(local.x >= r.x && local.y >= r.y && local.x <= r.x + r.width && local.y <= r.y + r.height){
                    return true;
                }
                break;
        }

        return false;
    }
}
