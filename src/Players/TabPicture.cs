/*
 * Fits the tab screen's character picture, a RawImage, to the tab row by changing its crop, width
 * and horizontal position. Find locates the image under the row's Space once and records its crop,
 * anchored position, size and rectangle relative to the Space's centre. Arrange then either
 * restores those recorded values when the lobby is uneven, or computes a new crop from the
 * projection's view mapping and the two rows' spacing, scale and counts.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace JaldaTor.Players;

/// <summary>
/// Stretches the tab screen's picture of the characters to the width of its row and crops it to
/// match the lobby's layout, putting it back as it was when the lobby isn't even.
/// </summary>
internal class TabPicture
{
    /// <summary>
    /// An offset used both in the projection's view units and through the lobby row's ScaleHeight
    /// to mark a character's middle.
    /// </summary>
    private const float CharacterMiddle = -16;

    private readonly LobbyLayout.Row _lobby, _tab;
    private RawImage _picture;
    private Rect _homeCrop, _home;
    private Vector2 _homePosition, _homeSize;
    private string _arranged;
    private bool _warned;
    
    public TabPicture(LobbyLayout.Row lobby, LobbyLayout.Row tab)
    {
        _lobby = lobby;
        _tab = tab;
    }

    public void Arrange(SlotProjection projection)
    {
        if (!_tab.Visible || projection == null || projection.Picture == null || !Find(projection.Picture.texture)) return;

        // The layout is recomputed only when evenness, either row's count or the screen size
        // changes; otherwise each call returns here.
        var state = $"{_lobby.Even} {_lobby.Count} {_tab.Count} {Screen.width}x{Screen.height}";
        if (state == _arranged) return;
        _arranged = state;

        var transform = _picture.rectTransform;

        // An uneven lobby gets back the recorded position, size and crop.
        if (!_lobby.Even)
        {
            transform.anchoredPosition = _homePosition;
            transform.sizeDelta = _homeSize;
            _picture.uvRect = _homeCrop;
            return;
        }

        // viewZero is where layout point 0,0 lands in the projection's view, and viewStep is how
        // far one unit moves it; the crop below is built from these two.
        var viewZero = projection.ToView(Vector2.zero);
        var viewStep = projection.ToView(Vector2.one) - viewZero;

        // The game's own zoom into one character, measured from the picture rather than assumed.
        var gameZoomX = viewStep.x * _home.width / _homeCrop.width;
        var gameZoomY = viewStep.y * _home.height / _homeCrop.height;

        // How much wider the tab row's slots are than the lobby's.
        var ratio = _tab.Spacing / _lobby.Spacing;
        // The vertical stretch keeps the game's measured aspect: with a zoom of 2 by 1 and a ratio
        // of 1.5, it is 1 × 1.5 / 2 = 0.75.
        var verticalRatio = gameZoomY * ratio / gameZoomX;

        // Converts the character middle from view coordinates into the picture's position within
        // the row, through the recorded crop and rectangle.
        var middleY = _home.y + (viewZero.y + CharacterMiddle * viewStep.y - _homeCrop.y) / _homeCrop.height * _home.height;
        
        var markerHome = new Vector2(_tab.X(0), middleY * _tab.Scale);
        
        var markerNow = new Vector2(_lobby.X(0), _lobby.ScaleHeight(CharacterMiddle));
        
        // The block spans all tab slots, centred on the row, and keeps the picture's recorded
        // vertical extent.
        var width = _tab.Spacing * _tab.Count;
        var block = new Rect(_tab.Center - width / 2, _home.y, width, _home.height);
        
        // Maps the block back into the lobby's layout space: offsets from the tab marker are
        // divided by the stretch factors and added to the lobby marker.
        var blockNow = new Rect(markerNow.x + (block.x - markerHome.x) / ratio,
                                markerNow.y + (block.y - markerHome.y) / verticalRatio,
                                block.width / ratio, block.height / verticalRatio);

        // The part of the map it is cropped to.
        _picture.uvRect = new Rect(viewZero.x + blockNow.x * viewStep.x,
                                   viewZero.y + blockNow.y * viewStep.y,
                                   blockNow.width * viewStep.x,
                                   blockNow.height * viewStep.y);

        // Widened to the block, keeping its height.
        transform.sizeDelta = new Vector2(_homeSize.x + (block.width - _home.width) / transform.localScale.x, _homeSize.y);

        // Moves the picture so the block's pivot point takes the place of the recorded
        // rectangle's; only x changes.
        transform.anchoredPosition = new Vector2(
            _homePosition.x + block.x + transform.pivot.x * block.width - (_home.x + transform.pivot.x * _home.width),
            _homePosition.y);

        Plugin.Log.LogInfo($"Tab characters: game crop {_homeCrop} zoom {gameZoomX:0.00}x{gameZoomY:0.00}, now crop {_picture.uvRect} zoom {ratio:0.00}x{verticalRatio:0.00}");
    }

    /// <summary>
    /// The search runs until it succeeds once and is then cached. The texture must match and the
    /// image must be a direct child of the row's Space, and the warning is logged at most once.
    /// </summary>
    private bool Find(Texture texture)
    {
        if (_picture != null) return true;

        _picture = _tab.Space.GetComponentsInChildren<RawImage>(true)
            .FirstOrDefault(p => p.texture == texture && p.transform.parent == _tab.Space);

        if (_picture == null)
        {
            if (!_warned)
            {
                _warned = true;
                Plugin.Log.LogWarning("Tab screen: the picture with the characters was not found.");
            }
            return false;
        }

        var rect = _picture.rectTransform;
        _homeCrop = _picture.uvRect;
        _homePosition = rect.anchoredPosition;
        _homeSize = rect.sizeDelta;

        // The recorded rectangle is the image's rect scaled by localScale, placed relative to the
        // Space's centre, with the pivot locating its corner.
        var size = Vector2.Scale(rect.rect.size, rect.localScale);
        var center = (Vector2)rect.localPosition - _tab.Space.rect.center;
        _home = new Rect(center - Vector2.Scale(rect.pivot, size), size);

        return true;
    }
}
