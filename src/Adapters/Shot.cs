namespace SaveBackups.Adapters;

using System;
using System.IO;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Show;
using ExiledToolkit.Game;
using Il2CppInterop.Runtime;

/// <summary>The two pictures taken for a backup: the small one for the grid and the large one for the
/// detail view.</summary>
internal sealed record Shot(byte[] Small, byte[] Large);

/// <summary>Takes pictures of the player's view through the battle camera, as jpg files in both sizes.</summary>
internal static class ShotTaker
{
    const int SmallWidth = 640;
    const int SmallHeight = 360;
    const int SmallQuality = 75;
    const int LargeWidth = 1920;
    const int LargeHeight = 1080;
    const int LargeQuality = 88;

    /// <summary>The scene as it is now, in both sizes. Returns null, with the reason in why, when the small
    /// one could not be taken.</summary>
    public static Shot Take(out string why)
    {
        CameraManager camera;
        try
        {
            // Lookup of the battle world can throw while scenes change; that counts as a failed
            // shot rather than escaping to the frame loop.
            camera = GameSingleton.Existing<BattleShowWorld>()?._CameraManager;
        }
        catch (Exception exception)
        {
            why = exception.Message;
            return null;
        }

        if (camera == null) { why = "the camera is not ready"; return null; }
        var small = Capture(camera, SmallWidth, SmallHeight, SmallQuality, out why);
        // Only the small picture is required; a failed large capture still yields a Shot, with
        // Large null.
        if (small == null) { return null; }
        return new Shot(small, Capture(camera, LargeWidth, LargeHeight, LargeQuality, out _));
    }

    static byte[] Capture(CameraManager camera, int width, int height, int quality, out string why)
    {
        why = "";
        // A fresh name per capture keeps one attempt from reading a file left by another.
        var temp = Path.Combine(Path.GetTempPath(), "slsavebackups-shot-" + Guid.NewGuid().ToString("N") + ".jpg");
        try
        {
            var request = new EndingPhotoRequest
            {
                PathOf = DelegateSupport.ConvertDelegate<Il2CppSystem.Func<int, string>>((Func<int, string>)(_ => temp)),
                Height = height,
                Quality = quality,
            };
            // A true result alone is not trusted; the file must also exist before it is read.
            if (!camera.CapturePlayerView(request, width, height, width, height, quality) || !File.Exists(temp))
            {
                why = "the game did not take it";
                return null;
            }
            return File.ReadAllBytes(temp);
        }
        catch (Exception exception)
        {
            why = exception.Message;
            return null;
        }
        finally
        {
            // The temporary file is removed whatever happened; failing to remove it is ignored.
            try { if (File.Exists(temp)) { File.Delete(temp); } } catch (Exception) { }
        }
    }
}
