/*
 * Places 3D objects (the lobby's plate markers and characters) so that the camera drawing them into
 * the row's picture shows them above their slots. Ready finds that camera and picture and measures
 * where the game's four home slots land in the picture against the row's home positions; Target then
 * turns a slot's place in the row into a world point, corrected by that measurement.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace JaldaTor.Players;

internal class SlotProjection(LobbyLayout.Row row, string name, int layer, Func<int, Vector3> home)
{
    private Camera _camera;
    private bool _warned;
    // Where a slot is shown in the row, as a line through the row's own x: shown = _slope * x + _offset.
    private float _slope, _offset;

    /// <summary>
    /// The image in the row's Space that shows what the camera draws.
    /// </summary>
    public RawImage Picture { get; private set; }

    public bool Ready()
    {
        if (_camera == null || Picture == null)
        {
            _camera = UnityEngine.Object.FindObjectsOfType<Camera>()
                .FirstOrDefault(c => c.targetTexture != null && (c.cullingMask & (1 << layer)) != 0);
            Picture = _camera == null ? null : row.Space.GetComponentsInChildren<RawImage>(true)
                .FirstOrDefault(p => p.texture == _camera.targetTexture && p.transform.parent == row.Space);
            if (Picture == null)
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning($"Lobby {name}: no picture of a camera drawing layer {layer} was found, the game's placement stays.");
                }
                return false;
            }
        }

        // The four home slots are shown at some x in the row; a straight line fitted through
        // (home x, shown x) gives the picture's offset and zoom against the row.
        var homes = Enumerable.Range(0, 4).Select(id => row.HomeX(id)).ToArray();
        var shown = Enumerable.Range(0, 4).Select(id => FromView(_camera.WorldToViewportPoint(home(id)).x)).ToArray();
        float meanHome = homes.Average(), meanShown = shown.Average();
        _slope = homes.Select((x, i) => (x - meanHome) * (shown[i] - meanShown)).Sum()
                 / homes.Sum(x => (x - meanHome) * (x - meanHome));
        _offset = meanShown - _slope * meanHome;
        return true;
    }

    /// <summary>
    /// A point of the row's layout, relative to the Space's centre, in the camera's view.
    /// </summary>
    public Vector2 ToView(Vector2 point)
    {
        Rect frame = Frame(), crop = Picture.uvRect;
        return new Vector2(crop.x + (point.x - frame.x) / frame.width * crop.width,
                           crop.y + (point.y - frame.y) / frame.height * crop.height);
    }

    /// <summary>
    /// The world point at the depth and height of <paramref name="point"/> that the camera shows
    /// where slot <paramref name="id"/> stands in the row.
    /// </summary>
    public Vector3 Target(int id, Vector3 point)
    {
        Vector3 view = _camera.WorldToViewportPoint(point);
        view.x = ToView(new Vector2(_slope * row.X(id) + _offset, 0f)).x;
        return _camera.ViewportToWorldPoint(view);
    }

    private float FromView(float x)
    {
        Rect frame = Frame(), crop = Picture.uvRect;
        return frame.x + (x - crop.x) / crop.width * frame.width;
    }

    /// <summary>
    /// The picture's rectangle in the row's layout: its rect scaled by localScale, placed
    /// relative to the Space's centre, with the pivot locating its corner.
    /// </summary>
    private Rect Frame()
    {
        var rect = Picture.rectTransform;
        var size = Vector2.Scale(rect.rect.size, rect.localScale);
        var pivot = (Vector2)rect.localPosition - row.Space.rect.center;
        return new Rect(pivot - Vector2.Scale(rect.pivot, size), size);
    }
}
