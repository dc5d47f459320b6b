/*
 * Draws animated status badges for sync queue items on a GDI+ Graphics, and defines the exception
 * for a team setup code that the server rejected. DrawStatusBadge is the entry point. It picks a
 * vector micro badge for tiny or forced sizes, a sprite badge when the embedded atlas was cut into
 * three cached tiles, and a plain vector fallback otherwise. The tiles are built once, lazily, and
 * shared by every caller, and a caller-supplied frame counter drives every rotation, sweep, pulse
 * and check-mark animation. TeamSetupCodeRejectedException.Parse turns a matching JSON rejection
 * into an exception that keeps a keyed digest of the rejected code, which Matches later compares
 * against a pending setup.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace CylaVel;

internal static class SyncVisualTheme
{
    /// <summary>
    /// Shared palette; Accent maps the queue phases onto a subset of these colours.
    /// </summary>
    public static readonly Color Ink    = Color.FromArgb(15, 23, 52);
    public static readonly Color Muted  = Color.FromArgb(126, 139, 174);
    public static readonly Color Cyan   = Color.FromArgb(0, 220, 255);
    public static readonly Color Blue   = Color.FromArgb(0, 132, 255);
    public static readonly Color Violet = Color.FromArgb(115, 70, 255);
    public static readonly Color Pink   = Color.FromArgb(255, 54, 116);
    public static readonly Color Mint   = Color.FromArgb(0, 238, 220);
    public static readonly Color Green  = Color.FromArgb(36, 235, 178);
    public static readonly Color Coral  = Color.FromArgb(255, 88, 40);
    public static readonly Color Red    = Color.FromArgb(255, 32, 32);
    public static readonly Color Orange = Color.FromArgb(255, 139, 0);

    /// <summary>
    /// Each sprite fills a 724-pixel square in one row of the atlas, and LoadStatusSprites scales
    /// each one to a 256-pixel square tile once, so later draws resample from the smaller bitmaps.
    /// </summary>
    private const int SourceTileSize = 724;
    private const int CachedTileSize = 256;

    /// <summary>
    /// Phases not listed here, including any value outside the enum, fall through to the last
    /// label.
    /// </summary>
    public static string ThaiLabel(SyncQueuePhase phase) => phase switch
    {
        SyncQueuePhase.Queued => "รอซิงก์",
        SyncQueuePhase.Syncing => "กำลังซิงก์",
        SyncQueuePhase.Done => "อัปเดตแล้ว",
        SyncQueuePhase.Failed => "ต้องลองใหม่",
        _ => "กำลังตรวจสอบ"
    };

    /// <summary>
    /// This colour fills the micro ring, the sprite glow and the fallback disc; unlisted phases get
    /// Muted.
    /// </summary>
    public static Color Accent(SyncQueuePhase phase) => phase switch
    {
        SyncQueuePhase.Queued => Orange,
        SyncQueuePhase.Syncing => Coral,
        SyncQueuePhase.Done => Cyan,
        SyncQueuePhase.Failed => Red,
        _ => Muted
    };

    /// <summary>
    /// Lazy with thread safety decodes the atlas at most once even under concurrent draws, and it
    /// also caches an empty result, so a missing or bad atlas is not retried and every later draw
    /// uses the fallback.
    /// </summary>
    private static readonly Lazy<Bitmap[]> StatusSprites = new(LoadStatusSprites, isThreadSafe: true);

    public static void DrawStatusBadge(
        Graphics canvas,
        RectangleF bounds,
        SyncQueuePhase phase,
        int frame,
        bool brightOnDark = false,
        bool forceMicro = false)
    {
        // These quality settings are left on the caller's Graphics afterwards and are not
        // restored.
        canvas.SmoothingMode = SmoothingMode.AntiAlias;
        canvas.InterpolationMode = InterpolationMode.HighQualityBicubic;
        canvas.PixelOffsetMode = PixelOffsetMode.HighQuality;
        canvas.CompositingQuality = CompositingQuality.HighQuality;

        // Either side at or below 13.5 units, or forceMicro, selects the vector micro badge; for
        // example, 12×40 bounds go micro while 14×14 go on to the sprites.
        if (forceMicro || bounds.Width <= 13.5f || bounds.Height <= 13.5f)
        {
            DrawMicroBadge(canvas, bounds, phase, frame, brightOnDark);
            return;
        }

        Bitmap[] sprites = StatusSprites.Value;
        // Only a successful load gives three tiles, because LoadStatusSprites returns an empty
        // array on any failure.
        if (sprites.Length == 3)
        {
            DrawCyberStatusBadge(canvas, bounds, phase, frame, sprites);
        }
        else
        {
            DrawFallbackBadge(canvas, bounds, phase, frame);
        }
    }

    private static void DrawMicroBadge(Graphics canvas, RectangleF bounds, SyncQueuePhase phase, int frame, bool brightOnDark)
    {
        // The badge is the largest centred circle that fits, shrunk on each side by 3.5% of its
        // diameter with a minimum of 0.35; for example, 12×20 bounds give diameter 12, a top
        // offset of 4 and an inset of 0.42.
        float diameter = Math.Min(bounds.Width, bounds.Height);
        RectangleF badge = new(
            bounds.Left + (bounds.Width - diameter) / 2f,
            bounds.Top + (bounds.Height - diameter) / 2f,
            diameter,
            diameter);
        badge = RectangleF.Inflate(badge, -Math.Max(0.35f, diameter * 0.035f), -Math.Max(0.35f, diameter * 0.035f));

        // On dark backgrounds, a translucent white halo extends 7% of the diameter (at least 0.55)
        // beyond the badge, and the light field is then painted over its centre.
        if (brightOnDark)
        {
            using SolidBrush glow = new(Color.FromArgb(92, 255, 255, 255));
            canvas.FillEllipse(glow, RectangleF.Inflate(badge, Math.Max(0.55f, diameter * 0.07f), Math.Max(0.55f, diameter * 0.07f)));
        }

        using (SolidBrush field = new(brightOnDark ? Color.FromArgb(252, 245, 252, 255) : Color.FromArgb(185, 2, 8, 13)))
        {
            canvas.FillEllipse(field, badge);
        }
        using (Pen accentRing = new(Color.FromArgb(245, Accent(phase)), Math.Max(1f, diameter * 0.095f)))
        {
            canvas.DrawEllipse(accentRing, badge);
        }

        // The glyph area is inset by 19% of the diameter on each side, and the check points and
        // spinner arcs are placed relative to it.
        RectangleF arc = RectangleF.Inflate(badge, -diameter * 0.19f, -diameter * 0.19f);
        if (phase == SyncQueuePhase.Done)
        {
            using Pen mark = new(brightOnDark ? Color.FromArgb(255, 3, 49, 66) : Color.FromArgb(255, 225, 255, 255), Math.Max(1f, diameter * 0.11f))
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
                LineJoin = LineJoin.Round
            };
            canvas.DrawLines(mark,
            [
                new PointF(arc.Left + arc.Width * 0.10f, arc.Top + arc.Height * 0.54f),
                new PointF(arc.Left + arc.Width * 0.40f, arc.Top + arc.Height * 0.82f),
                new PointF(arc.Left + arc.Width * 0.91f, arc.Top + arc.Height * 0.18f)
            ]);
        }
        else if (phase == SyncQueuePhase.Failed)
        {
            using Pen mark = new(brightOnDark ? Color.FromArgb(255, 104, 0, 18) : Color.White, Math.Max(1f, diameter * 0.105f))
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round
            };
            // The exclamation mark is a vertical stroke from 28% to 58% of the badge height plus a
            // near-zero stroke at 75–77%, which the round caps turn into a dot.
            float x = badge.Left + badge.Width / 2f;
            canvas.DrawLine(mark, x, badge.Top + badge.Height * 0.28f, x, badge.Top + badge.Height * 0.58f);
            canvas.DrawLine(mark, x, badge.Top + badge.Height * 0.75f, x, badge.Top + badge.Height * 0.77f);
        }
        else
        {
            // The start angle advances 18° per frame while syncing and 9° otherwise, so frame 10
            // gives 180° or 90°. Syncing draws two equal 112° arcs half a turn apart, while other
            // phases draw a 168° arc and a 74° one.
            float sweep = phase == SyncQueuePhase.Syncing ? frame * 18f : frame * 9f;
            float width = Math.Max(1f, diameter * 0.105f);
            using Pen component1 = new(phase == SyncQueuePhase.Syncing ? Color.FromArgb(255, 255, 73, 20) : Color.FromArgb(255, 255, 157, 0), width)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round
            };
            using Pen component2 = new(phase == SyncQueuePhase.Syncing ? Color.FromArgb(255, 0, 224, 255) : Color.FromArgb(235, 255, 226, 112), width)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round
            };
            canvas.DrawArc(component1, arc, sweep, phase == SyncQueuePhase.Syncing ? 112f : 168f);
            canvas.DrawArc(component2, arc, sweep + 180f, phase == SyncQueuePhase.Syncing ? 112f : 74f);
        }
    }

    private static void DrawCyberStatusBadge(
        Graphics canvas,
        RectangleF bounds,
        SyncQueuePhase phase,
        int frame,
        Bitmap[] sprites)
    {
        // Only the failed mark uses center, for the x of its strokes.
        PointF center = new(bounds.Left + bounds.Width / 2f, bounds.Top + bounds.Height / 2f);
        // pulse swings between 0.982 and 1.018 and is used only for Done; other phases draw the
        // sprite 2% larger than bounds.
        float pulse = 1f + MathF.Sin(frame * 0.34f) * 0.018f;
        RectangleF badge = ScaleAroundCenter(bounds, phase == SyncQueuePhase.Done ? pulse : 1.02f);
        // The atlas holds Queued, Syncing and Done tiles; Failed and unknown phases reuse the
        // Queued tile, and Failed draws it at 62% opacity below.
        int spriteIndex = phase switch
        {
            SyncQueuePhase.Queued => 0,
            SyncQueuePhase.Syncing => 1,
            SyncQueuePhase.Done => 2,
            _ => 0
        };
        // Queued sways by up to ±2.2°, Syncing spins 8.5° per frame, and every other phase stays
        // upright.
        float rotation = phase switch
        {
            SyncQueuePhase.Queued => MathF.Sin(frame * 0.24f) * 2.2f,
            SyncQueuePhase.Syncing => frame * 8.5f,
            _ => 0f
        };

        // For Done, the glow alpha follows the same sine as pulse and runs from 32 to 76, for
        // example 32 + (0 + 1) × 22 = 54 when the sine is 0; Syncing uses 44 and others 28.
        using (SolidBrush field = new(Color.FromArgb(phase == SyncQueuePhase.Done
                   ? 32 + (int)((MathF.Sin(frame * 0.34f) + 1f) * 22f)
                   : phase == SyncQueuePhase.Syncing ? 44 : 28, Accent(phase))))
        {
            // The glow disc extends 4% beyond bounds on each side, behind the sprite drawn next.
            RectangleF glow = RectangleF.Inflate(bounds, bounds.Width * 0.04f, bounds.Height * 0.04f);
            canvas.FillEllipse(field, glow);
        }

        // The phase overlay is drawn after the sprite, so it lies on top of it.
        DrawSprite(canvas, sprites[spriteIndex], badge, rotation, phase == SyncQueuePhase.Failed ? 0.62f : 1f);
        if (phase == SyncQueuePhase.Queued)
        {
            DrawWaitingMotion(canvas, bounds, frame);
        }
        else if (phase == SyncQueuePhase.Syncing)
        {
            DrawSyncMotion(canvas, bounds, frame);
        }
        else if (phase == SyncQueuePhase.Done)
        {
            DrawAnimatedCheck(canvas, bounds, frame);
        }
        else
        {
            DrawFailedMark(canvas, bounds, center, frame);
        }
    }

    private static void DrawSprite(
        Graphics canvas,
        Bitmap sprite,
        RectangleF destination,
        float rotation,
        float opacity)
    {
        // Saving the state keeps the rotation below from carrying over to later drawing, and the
        // finally block restores it even if DrawImage throws.
        GraphicsState state = canvas.Save();
        try
        {
            // The rotation turns about the destination centre: the centre moves to the origin, the
            // canvas rotates, then the centre moves back. Angles within 0.01° are skipped.
            if (Math.Abs(rotation) > 0.01f)
            {
                float centerX = destination.Left + destination.Width / 2f;
                float centerY = destination.Top + destination.Height / 2f;
                canvas.TranslateTransform(centerX, centerY);
                canvas.RotateTransform(rotation);
                canvas.TranslateTransform(-centerX, -centerY);
            }

            // The destination is rounded to whole pixels, with at least 1×1.
            Rectangle rectangle = new(
                (int)MathF.Round(destination.X),
                (int)MathF.Round(destination.Y),
                Math.Max(1, (int)MathF.Round(destination.Width)),
                Math.Max(1, (int)MathF.Round(destination.Height)));
            if (opacity >= 0.999f)
            {
                canvas.DrawImage(sprite, rectangle);
            }
            else
            {
                using ImageAttributes attributes = new();
                // A new ColorMatrix is the identity, so setting Matrix33 only scales alpha; 0.62
                // draws each pixel at 62% of its own opacity.
                ColorMatrix matrix = new() { Matrix33 = Math.Clamp(opacity, 0f, 1f) };
                attributes.SetColorMatrix(matrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                canvas.DrawImage(sprite, rectangle, 0, 0, sprite.Width, sprite.Height,
                    GraphicsUnit.Pixel, attributes);
            }
        }
        finally
        {
            canvas.Restore(state);
        }
    }

    private static void DrawWaitingMotion(Graphics canvas, RectangleF bounds, int frame)
    {
        // An 82° arc, inset 27% per side, advances 11° per frame, and a dot marks its leading end.
        RectangleF arc = RectangleF.Inflate(bounds, -bounds.Width * 0.27f, -bounds.Height * 0.27f);
        using Pen pen = new(Color.FromArgb(210, 255, 190, 36), Math.Max(1.1f, bounds.Width * 0.055f))
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round
        };
        canvas.DrawArc(pen, arc, frame * 11f, 82f);
        // GDI+ measures arc angles clockwise with y pointing down, so the end point is the arc
        // centre plus cos and sin of this angle times the half-extents.
        float angle = (frame * 11f + 82f) * MathF.PI / 180f;
        float dotSize = Math.Max(1.4f, bounds.Width * 0.085f);
        using SolidBrush dot = new(Color.FromArgb(235, 255, 245, 196));
        canvas.FillEllipse(dot,
            arc.Left + arc.Width / 2f + MathF.Cos(angle) * arc.Width / 2f - dotSize / 2f,
            arc.Top + arc.Height / 2f + MathF.Sin(angle) * arc.Height / 2f - dotSize / 2f,
            dotSize,
            dotSize);
    }

    /// <summary>
    /// Two 48° arcs, one cyan and one orange, sit half a turn apart, inset 16% per side, and
    /// advance 15° per frame.
    /// </summary>
    private static void DrawSyncMotion(Graphics canvas, RectangleF bounds, int frame)
    {
        RectangleF arc = RectangleF.Inflate(bounds, -bounds.Width * 0.16f, -bounds.Height * 0.16f);
        float sweep = frame * 15f;
        using Pen cyan = new(Color.FromArgb(230, 0, 232, 255), Math.Max(1.1f, bounds.Width * 0.045f))
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round
        };
        using Pen orange = new(Color.FromArgb(230, 255, 100, 18), Math.Max(1.1f, bounds.Width * 0.045f))
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round
        };
        canvas.DrawArc(cyan, arc, sweep, 48f);
        canvas.DrawArc(orange, arc, sweep + 180f, 48f);
    }

    private static void DrawAnimatedCheck(Graphics canvas, RectangleF bounds, int frame)
    {
        // The check loops every 34 frames. Frames 1–13 draw it in, frames 14–33 hold it complete,
        // and frame 0 of each cycle, like any negative frame whose remainder is negative, draws
        // nothing; for example, frame 40 gives 6/13 ≈ 0.46.
        float progress = Math.Clamp((frame % 34) / 13f, 0f, 1f);
        if (progress <= 0f)
        {
            return;
        }
        PointF first = new(bounds.Left + bounds.Width * 0.37f, bounds.Top + bounds.Height * 0.52f);
        PointF middle = new(bounds.Left + bounds.Width * 0.48f, bounds.Top + bounds.Height * 0.64f);
        PointF end = new(bounds.Left + bounds.Width * 0.69f, bounds.Top + bounds.Height * 0.39f);
        using Pen glow = new(Color.FromArgb(105, 0, 238, 255), Math.Max(2.6f, bounds.Width * 0.13f))
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round
        };
        using Pen check = new(Color.FromArgb(245, 224, 255, 255), Math.Max(1.2f, bounds.Width * 0.055f))
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round
        };
        // The wide translucent stroke goes down first and the thin bright stroke follows it over
        // the same partial path.
        DrawCheckProgress(canvas, glow, first, middle, end, progress);
        DrawCheckProgress(canvas, check, first, middle, end, progress);
    }

    private static void DrawCheckProgress(
        Graphics canvas,
        Pen pen,
        PointF first,
        PointF middle,
        PointF end,
        float progress)
    {
        // The first 38% of progress draws the short leg and the rest draws the long leg; for
        // example, 0.69 draws the whole short leg plus (0.69 − 0.38) / 0.62 = 0.5 of the long one.
        if (progress <= 0.38f)
        {
            float ratio = progress / 0.38f;
            canvas.DrawLine(pen, first, Lerp(first, middle, ratio));
            return;
        }
        canvas.DrawLine(pen, first, middle);
        float endRatio = (progress - 0.38f) / 0.62f;
        canvas.DrawLine(pen, middle, Lerp(middle, end, endRatio));
    }

    private static void DrawFailedMark(
        Graphics canvas,
        RectangleF bounds,
        PointF center,
        int frame)
    {
        // The marker scale swings between 0.90 and 1.00. The rectangle, 38%×44% of bounds starting
        // at 31%,28%, is centred on bounds, which is why center.X serves as the stroke x.
        float scale = 0.90f + (MathF.Sin(frame * 0.55f) + 1f) * 0.05f;
        RectangleF marker = ScaleAroundCenter(new RectangleF(
            bounds.Left + bounds.Width * 0.31f,
            bounds.Top + bounds.Height * 0.28f,
            bounds.Width * 0.38f,
            bounds.Height * 0.44f), scale);
        using (SolidBrush fill = new(Color.FromArgb(225, 116, 4, 12)))
        {
            canvas.FillEllipse(fill, marker);
        }
        using Pen pen = new(Color.White, Math.Max(1.3f, bounds.Width * 0.075f))
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round
        };
        canvas.DrawLine(pen, center.X, marker.Top + marker.Height * 0.22f,
            center.X, marker.Top + marker.Height * 0.56f);
        canvas.DrawLine(pen, center.X, marker.Top + marker.Height * 0.78f,
            center.X, marker.Top + marker.Height * 0.80f);
    }

    /// <summary>
    /// Clamping keeps the result on the segment between start and end.
    /// </summary>
    private static PointF Lerp(PointF start, PointF end, float amount)
    {
        float ratio = Math.Clamp(amount, 0f, 1f);
        return new PointF(
            start.X + (end.X - start.X) * ratio,
            start.Y + (end.Y - start.Y) * ratio);
    }

    /// <summary>
    /// The centre stays fixed; for example, a 20-wide rectangle at x = 0 scaled by 1.02 becomes
    /// 20.4 wide at x = −0.2.
    /// </summary>
    private static RectangleF ScaleAroundCenter(RectangleF bounds, float scale)
    {
        float width = bounds.Width * scale;
        float height = bounds.Height * scale;
        return new RectangleF(
            bounds.Left + (bounds.Width - width) / 2f,
            bounds.Top + (bounds.Height - height) / 2f,
            width,
            height);
    }

    /// <summary>
    /// A missing resource, an atlas narrower than three tiles or shorter than one, or any exception
    /// while decoding or drawing, all yield an empty array, which DrawStatusBadge treats as a
    /// signal to use the fallback.
    /// </summary>
    private static Bitmap[] LoadStatusSprites()
    {
        try
        {
            using Stream? stream = typeof(SyncVisualTheme).Assembly.GetManifestResourceStream(
                "CylaVel.sync-status-cyberpunk-1.0.20.png");
            if (stream is null)
            {
                return [];
            }

            using Bitmap atlas = new(stream);
            if (atlas.Width < SourceTileSize * 3 || atlas.Height < SourceTileSize)
            {
                return [];
            }
            Bitmap[] sprites = new Bitmap[3];
            for (int index = 0; index < sprites.Length; index++)
            {
                // Each tile is a premultiplied 32-bit ARGB bitmap cleared to transparent before
                // the scaled copy; the atlas is disposed when the method returns, and only these
                // tiles are kept.
                sprites[index] = new Bitmap(CachedTileSize, CachedTileSize, PixelFormat.Format32bppPArgb);
                using Graphics graphics = Graphics.FromImage(sprites[index]);
                graphics.Clear(Color.Transparent);
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.CompositingQuality = CompositingQuality.HighQuality;
                // Tile index i is read from x = i × 724 in the top row of the atlas.
                graphics.DrawImage(
                    atlas,
                    new Rectangle(0, 0, CachedTileSize, CachedTileSize),
                    new Rectangle(index * SourceTileSize, 0, SourceTileSize, SourceTileSize),
                    GraphicsUnit.Pixel);
            }
            return sprites;
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Draws a solid accent disc with a white check for Done, and a 230° white arc advancing 12°
    /// per frame for every other phase.
    /// </summary>
    private static void DrawFallbackBadge(Graphics canvas, RectangleF bounds, SyncQueuePhase phase, int frame)
    {
        Color tint = Accent(phase);
        using SolidBrush fill = new(tint);
        canvas.FillEllipse(fill, bounds);
        using Pen pen = new(Color.White, Math.Max(1.5f, bounds.Width * 0.1f))
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round
        };
        if (phase == SyncQueuePhase.Done)
        {
            canvas.DrawLines(pen,
            [
                new PointF(bounds.Left + bounds.Width * 0.28f, bounds.Top + bounds.Height * 0.52f),
                new PointF(bounds.Left + bounds.Width * 0.45f, bounds.Top + bounds.Height * 0.68f),
                new PointF(bounds.Left + bounds.Width * 0.74f, bounds.Top + bounds.Height * 0.34f)
            ]);
        }
        else
        {
            canvas.DrawArc(pen, RectangleF.Inflate(bounds, -bounds.Width * 0.22f,
                -bounds.Height * 0.22f), frame * 12f, 230f);
        }
    }
}

/// <summary>
/// Thrown for a setup attempt that the server rejected as invalid_or_expired_code. It keeps the
/// origin, the request id and an HMAC-SHA256 of the code keyed by the setup secret, rather than the
/// code itself, and Matches uses these to recognise the same rejected attempt later.
/// </summary>
internal sealed class TeamSetupCodeRejectedException : Exception
{
    private readonly string _origin;
    private readonly string _request;
    private readonly byte[] _attempt;

    /// <summary>
    /// The constructor is private, so instances come only from Parse.
    /// </summary>
    private TeamSetupCodeRejectedException(PendingTeamSetup state)
        : base("รหัสเชื่อมต่อไม่ถูกต้อง กรุณาแก้รหัสแล้วลองคำขอเดิมอีกครั้ง")
    {
        _origin = state.Origin;
        _request = state.RequestId;
        _attempt = Digest(state);
    }

    /// <summary>
    /// The digest is keyed by the secret, so the same code yields different digests under different
    /// secrets.
    /// </summary>
    private static byte[] Digest(PendingTeamSetup state) =>
        System.Security.Cryptography.HMACSHA256.HashData(
            Encoding.UTF8.GetBytes(state.Secret), Encoding.UTF8.GetBytes(state.Code));

    /// <summary>
    /// FixedTimeEquals takes the same time wherever the digests differ. A change to the origin,
    /// request id, secret or code makes the state stop matching.
    /// </summary>
    internal bool Matches(PendingTeamSetup state) =>
        state.Origin == _origin && state.RequestId == _request &&
        System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(_attempt, Digest(state));

    internal static TeamSetupCodeRejectedException? Parse(JsonElement root, PendingTeamSetup state)
    {
        // This runs before any field check, so anything it throws reaches the caller instead of a
        // null result.
        SyncStateStorage.RejectDuplicateProperties(root);
        // A rejection requires an object with ok set to false, setup_protocol equal to the integer
        // 2, a request_id equal to this state's, and error "invalid_or_expired_code". Any other
        // shape, including ok = true or another request, returns null.
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("ok", out JsonElement ok) || ok.ValueKind != JsonValueKind.False ||
            !root.TryGetProperty("setup_protocol", out JsonElement protocol) ||
            protocol.ValueKind != JsonValueKind.Number || !protocol.TryGetInt32(out int protocolVersion) || protocolVersion != 2 ||
            !root.TryGetProperty("request_id", out JsonElement requestId) || requestId.ValueKind != JsonValueKind.String || requestId.GetString() != state.RequestId ||
            !root.TryGetProperty("error", out JsonElement error) || error.ValueKind != JsonValueKind.String || error.GetString() != "invalid_or_expired_code")
        {
            return null;
        }
        return new TeamSetupCodeRejectedException(state);
    }
}
