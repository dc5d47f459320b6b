/*
 * Shows one folder under a sync root as a large-icon list, with each entry drawn with a badge for
 * its sync phase, and lets the user move into subfolders and back up without leaving the root.
 * RefreshStatus is the central path. It reads the provider's phases, keyed by root-relative paths
 * with '/' separators, enumerates the current folder, and either reuses or rebuilds the list
 * items, asking the renderer for a fresh 40×40 image per entry. A 250 ms timer keeps calling it
 * while anything is queued or syncing. Icon-cache notifications, the Shown event and navigation
 * also trigger it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace CylaVel;

/// <summary>
/// Form that owns the folder listing, the navigation buttons and the live status line for one sync
/// root.
/// </summary>
internal sealed class SyncDriveBrowser : Form
{
    /// <summary>
    /// Full path with any trailing separator trimmed, so it compares equal to the parents that GoUp
    /// gets from Path.GetDirectoryName. It is also the base of every relative key.
    /// </summary>
    private readonly string _rootPath;
    /// <summary>
    /// Folder that files are actually opened from. A selected file's root-relative path is
    /// re-rooted here, so the listed tree and the opened tree may differ.
    /// </summary>
    private readonly string _openRootPath;
    /// <summary>
    /// Called once per refresh. Its keys are compared in AddItem as root-relative paths with '/'
    /// separators.
    /// </summary>
    private readonly Func<IReadOnlyDictionary<string, SyncQueueSnapshot>> _snapshotProvider;
    private readonly Label _currentPathLabel;
    private readonly Label _statusLabel;
    private readonly Button _upButton;
    private readonly ListView _list;
    private readonly ImageList _icons;
    private readonly System.Windows.Forms.Timer _refreshTimer;
    /// <summary>
    /// Folder being shown. RefreshStatus resets it to the root whenever it no longer exists.
    /// </summary>
    private string _currentDirectory;
    /// <summary>
    /// Advanced on each timer tick and reset to 0 on navigation. It selects the badge animation
    /// step and is part of every image key.
    /// </summary>
    private int _spinnerFrame;
    /// <summary>
    /// 0 or 1 flag, switched with Interlocked, so a burst of icon notifications queues at most one
    /// refresh.
    /// </summary>
    private int _iconRefreshPending;

    public SyncDriveBrowser(string syncRoot, Func<IReadOnlyDictionary<string, SyncQueueSnapshot>> snapshotProvider, string explorerTargetPath)
    {
        // For example, "C:\Sync\" becomes "C:\Sync", so the equality checks in RefreshStatus and
        // GoUp match.
        _rootPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(syncRoot));
        _openRootPath = Path.GetFullPath(explorerTargetPath);
        _currentDirectory = _rootPath;
        _snapshotProvider = snapshotProvider;

        Text = $"ไฟล์ใน {Path.GetFileName(_rootPath)} · Veltemex Cloud2You";
        Icon = SystemIcons.Application;
        Size = new Size(930, 620);
        MinimumSize = new Size(680, 420);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(244, 247, 255);

        _currentPathLabel = new Label
        {
            Dock = DockStyle.Top,
            Height = 38,
            AutoSize = false,
            Padding = new Padding(14, 10, 14, 0),
            Font = new Font("Leelawadee UI", 10.5f, FontStyle.Bold),
            ForeColor = SyncVisualTheme.Ink,
            BackColor = Color.White
        };
        _statusLabel = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 32,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(14, 4, 14, 0),
            Font = new Font("Leelawadee UI", 9f),
            ForeColor = SyncVisualTheme.Muted,
            BackColor = Color.FromArgb(248, 250, 255),
            Text = "●  LIVE SYNC · ข้อมูลล่าสุดจากคลาวด์"
        };
        var toolbar = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Color.White };
        _upButton = new Button
        {
            Text = "←  ย้อนกลับ",
            Height = 30,
            Width = 170,
            Location = new Point(12, 7),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(239, 235, 255),
            ForeColor = Color.FromArgb(109, 40, 217),
            Font = new Font("Leelawadee UI", 9f, FontStyle.Bold)
        };
        _upButton.Click += (_, _) => GoUp();
        var openButton = new Button
        {
            Text = "↗  เปิดใน Explorer",
            Height = 30,
            Width = 150,
            Location = new Point(190, 7),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(225, 250, 255),
            ForeColor = Color.FromArgb(2, 132, 199),
            Font = new Font("Leelawadee UI", 9f, FontStyle.Bold),
        };
        // Opens the explorer target itself through the shell, not the folder currently listed.
        openButton.Click += (_, _) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = explorerTargetPath,
            UseShellExecute = true
        });
        _upButton.FlatAppearance.BorderSize = 0;
        openButton.FlatAppearance.BorderSize = 0;
        toolbar.Controls.Add(openButton);
        toolbar.Controls.Add(_upButton);

        _icons = new ImageList
        {
            ImageSize = new Size(40, 40),
            ColorDepth = ColorDepth.Depth32Bit
        };
        _list = new ListView
        {
            Dock = DockStyle.Fill,
            LargeImageList = _icons,
            View = View.LargeIcon,
            HideSelection = false,
            MultiSelect = false,
            Activation = ItemActivation.Standard,
            BackColor = Color.FromArgb(247, 249, 255),
            ForeColor = SyncVisualTheme.Ink,
            Font = new Font("Leelawadee UI", 9.2f),
            BorderStyle = BorderStyle.None
        };
        _list.ItemActivate += (_, _) => OpenCurrentSelection();

        // Docking is applied from the last-added control backwards. The path label therefore takes
        // the very top, the toolbar sits under it, the status line takes the bottom and the list
        // fills what remains.
        Controls.Add(_list);
        Controls.Add(_statusLabel);
        Controls.Add(toolbar);
        Controls.Add(_currentPathLabel);

        // Each tick advances the spinner frame and redraws the listing's badges, which animates the
        // syncing ones.
        _refreshTimer = new System.Windows.Forms.Timer { Interval = 250 };
        _refreshTimer.Tick += (_, _) =>
        {
            _spinnerFrame++;
            RefreshStatus();
        };
        // The first listing is drawn when the form is shown. The timer is not started here;
        // RefreshStatus starts it only when it sees active items.
        Shown += (_, _) => RefreshStatus();
        // The cache is shared and outlives the form. The handler is removed on close and again on
        // dispose so the static event stops calling into a dead form; removing it twice is
        // harmless.
        FileTypeIconCache.Shared.IconAvailable += OnIconAvailable;
        FormClosed += (_, _) =>
        {
            _refreshTimer.Stop();
            FileTypeIconCache.Shared.IconAvailable -= OnIconAvailable;
        };
        Disposed += (_, _) =>
        {
            FileTypeIconCache.Shared.IconAvailable -= OnIconAvailable;
            _refreshTimer.Dispose();
            _icons.Dispose();
        };
    }

    /// <summary>
    /// Can be raised from any thread. Exchange returns the previous flag, so only the first
    /// notification since the last reset posts a refresh.
    /// </summary>
    private void OnIconAvailable()
    {
        if (IsDisposed || !IsHandleCreated || Interlocked.Exchange(ref _iconRefreshPending, 1) != 0)
        {
            return;
        }

        try
        {
            BeginInvoke(new Action(() =>
            {
                // The flag is cleared before refreshing, so an icon that arrives during this
                // refresh posts another one.
                Interlocked.Exchange(ref _iconRefreshPending, 0);
                if (!IsDisposed)
                {
                    RefreshStatus();
                }
            }));
        }
        catch (InvalidOperationException)
        {
            // BeginInvoke throws if the handle goes away between the check and the call. Resetting
            // the flag keeps later notifications from being blocked forever.
            Interlocked.Exchange(ref _iconRefreshPending, 0);
        }
    }

    /// <summary>
    /// Public and callable from any thread; off the UI thread it re-posts itself and returns.
    /// </summary>
    public void RefreshStatus()
    {
        if (IsDisposed)
        {
            return;
        }

        if (InvokeRequired)
        {
            BeginInvoke(new Action(RefreshStatus));
            return;
        }

        if (!Directory.Exists(_currentDirectory))
        {
            _currentDirectory = _rootPath;
        }

        // Phases for the whole root, fetched once and shared by every AddItem call in this pass.
        var states = _snapshotProvider();
        // The folder is read whole before the list is touched. One that sync removes meanwhile, or
        // that cannot be read, shows as empty instead of throwing with the list left in update.
        string[] directories, files;
        try
        {
            directories = Directory.EnumerateDirectories(_currentDirectory)
                .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase).ToArray();
            files = Directory.EnumerateFiles(_currentDirectory)
                .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase).ToArray();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            directories = files = [];
        }

        _list.BeginUpdate();
        // While the folder lists the same entries, each item only takes its new image, so the
        // selection and scroll position survive the 250 ms ticks; otherwise the list is rebuilt.
        var existing = _list.Items.Cast<ListViewItem>().ToArray();
        // Compares full paths in display order. If the folder had "a" and "b" and "c.txt" appears,
        // the sequences differ, so the list is cleared and rebuilt. If they are equal, items are
        // reused by position.
        var keep = directories.Concat(files).SequenceEqual(existing.Select(item => (string)item.Tag));
        if (!keep) _list.Items.Clear();
        // Every image is dropped each pass. Reused items are given new keys that point at the
        // images added below.
        _icons.Images.Clear();
        var index = 0;
        foreach (var directory in directories)
        {
            // index walks the existing items in the same order as the enumeration: folders first,
            // then files.
            AddItem(directory, true, states, keep ? existing[index++] : null);
        }

        foreach (var file in files)
        {
            AddItem(file, false, states, keep ? existing[index++] : null);
        }

        _list.EndUpdate();
        _currentPathLabel.Text = _currentDirectory;
        // Up is offered only away from the root, matching the guard in GoUp.
        _upButton.Enabled = !string.Equals(_currentDirectory, _rootPath, StringComparison.OrdinalIgnoreCase);

        // Counts active entries across the whole root, not just the listed folder, so the timer
        // keeps running while a sibling folder is syncing.
        var activeCount = states.Values.Count(item => item.Phase is SyncQueuePhase.Queued or SyncQueuePhase.Syncing);
        if (activeCount > 0)
        {
            _statusLabel.Text = $"◉  LIVE · กำลังซิงก์ {activeCount} รายการ · {DateTime.Now:HH:mm:ss}";
            _statusLabel.ForeColor = Color.FromArgb(37, 99, 235);
            if (!_refreshTimer.Enabled)
            {
                _refreshTimer.Start();
            }
        }
        else
        {
            _statusLabel.Text = "✓  ALL CAUGHT UP · ทุกไฟล์เป็นปัจจุบันแล้ว";
            _statusLabel.ForeColor = Color.FromArgb(5, 150, 105);
            // With nothing active the animation stops. It resumes only when a later refresh, from
            // navigation, an icon notification or an outside call, sees activity again.
            _refreshTimer.Stop();
        }
    }

    /// <summary>
    /// Either retargets an existing item's image or appends a new item. A null phase means no
    /// badge.
    /// </summary>
    private void AddItem(string path, bool isDirectory, IReadOnlyDictionary<string, SyncQueueSnapshot> states, ListViewItem? existing = null)
    {
        var name = Path.GetFileName(path);
        var relative = GetRelativePath(path);

        SyncQueuePhase? phase = null;
        if (!string.IsNullOrEmpty(relative))
        {
            if (isDirectory)
            {
                // A folder takes the most urgent phase of entries equal to it or beneath it, in
                // the order Failed, Syncing, Queued, Done. For example, "docs/a.txt" Queued and
                // "docs/b/c.txt" Syncing give "docs" Syncing. The appended "/" keeps "docs2/x"
                // from matching. With no matches the phase stays null.
                var childPhases = states
                    .Where(item => string.Equals(item.Key, relative, StringComparison.OrdinalIgnoreCase)
                        || item.Key.StartsWith(relative + "/", StringComparison.OrdinalIgnoreCase))
                    .Select(item => item.Value.Phase)
                    .ToArray();
                if (childPhases.Contains(SyncQueuePhase.Failed)) phase = SyncQueuePhase.Failed;
                else if (childPhases.Contains(SyncQueuePhase.Syncing)) phase = SyncQueuePhase.Syncing;
                else if (childPhases.Contains(SyncQueuePhase.Queued)) phase = SyncQueuePhase.Queued;
                else if (childPhases.Length > 0) phase = SyncQueuePhase.Done;
            }
            else if (states.TryGetValue(relative, out var snapshot))
            {
                // A file needs an exact key match.
                phase = snapshot.Phase;
            }
        }

        // The key includes the path, phase and spinner frame so each refresh registers a distinct
        // image per item and animation step; the images are cleared beforehand, so keys never
        // collide within one pass.
        var imageKey = $"{path}|{phase}|{_spinnerFrame}";
        // The result is disposed when the method ends. Reading the Handle first forces the native
        // image list to exist so the bitmap is copied into it while it is still alive.
        using var image = SyncStatusBadgeIconRenderer.Create(path, phase, _spinnerFrame, isDirectory);

        _icons.Images.Add(imageKey, image);
        _ = _icons.Handle;
        if (existing is not null)
        {
            existing.ImageKey = imageKey;
            return;
        }

        // The full path in Tag is what RefreshStatus compares and what OpenCurrentSelection opens.
        var item = new ListViewItem(name, imageKey)
        {
            Tag = path,
            ToolTipText = isDirectory ? $"{name}\nคลิก 2 ครั้งเพื่อเข้าโฟลเดอร์" : name
        };
        _list.Items.Add(item);
    }

    /// <summary>
    /// A folder inside the root becomes the current folder. A file is opened from _openRootPath by
    /// its relative path: with root C:\Sync and open root D:\View, C:\Sync\docs\a.txt opens
    /// D:\View\docs\a.txt. Entries that have vanished do nothing.
    /// </summary>
    private void OpenCurrentSelection()
    {
        if (_list.SelectedItems.Count == 0)
        {
            return;
        }

        var path = _list.SelectedItems[0].Tag?.ToString();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        if (Directory.Exists(path))
        {
            if (path.StartsWith(_rootPath, StringComparison.OrdinalIgnoreCase))
            {
                _currentDirectory = Path.GetFullPath(path);
                // Restarts the animation count for the new folder's image keys.
                _spinnerFrame = 0;
                RefreshStatus();
            }

            return;
        }

        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            var relative = GetRelativePath(path).Replace('/', Path.DirectorySeparatorChar);
            var openPath = Path.Combine(_openRootPath, relative);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = openPath,
                UseShellExecute = true
            });
        }
        catch
        {
            // Any failure to start the file shows this warning instead of propagating.
            MessageBox.Show("เปิดไฟล์ล้มเหลว กรุณาลองใหม่อีกครั้ง", "Veltemex Cloud2You", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Moves one level up but never above the root. A parent that is empty or outside the root
    /// prefix leaves the view unchanged.
    /// </summary>
    private void GoUp()
    {
        if (string.Equals(_currentDirectory, _rootPath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var parent = Path.GetDirectoryName(_currentDirectory);
        if (string.IsNullOrEmpty(parent))
        {
            return;
        }

        if (!parent.StartsWith(_rootPath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _currentDirectory = parent;
        _spinnerFrame = 0;
        RefreshStatus();
    }

    /// <summary>
    /// Turns "C:\Sync\docs\a.txt" into "docs/a.txt" to match the snapshot keys. The root itself
    /// gives ".", which becomes empty, and AddItem gives it no phase.
    /// </summary>
    private string GetRelativePath(string fullPath)
    {
        var relative = Path.GetRelativePath(_rootPath, fullPath).Replace('\\', '/');
        return relative.Equals(".", StringComparison.OrdinalIgnoreCase) ? string.Empty : relative;
    }
}

internal static class SyncStatusBadgeIconRenderer
{
    /// <summary>
    /// Returns a new 40×40 bitmap that the caller owns: a rounded card, then the clipped file-type
    /// icon, then a small badge only when a phase is known. The cached icon and its bitmap copy are
    /// disposed here.
    /// </summary>
    public static Image Create(string path, SyncQueuePhase? phase, int spinnerFrame, bool isDirectory = false)
    {
        using var icon = FileTypeIconCache.Shared.Get(path, isDirectory);
        using var baseBitmap = icon.ToBitmap();
        var result = new Bitmap(40, 40);
        using var canvas = Graphics.FromImage(result);
        canvas.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        canvas.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        canvas.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        canvas.Clear(Color.Transparent);

        // The 2 px shadow offset still fits: 2 + 34 + 2 = 38 across and 1 + 34 + 2 = 37 down,
        // inside 40.
        var iconBounds = new Rectangle(2, 1, 34, 34);
        DrawIconCard(canvas, iconBounds);
        DrawIcon(canvas, baseBitmap, iconBounds);
        if (phase is null)
        {
            return result;
        }

        var badgeSize = GetCompactBadgeBounds();
        // Drawn last, so the badge sits over the icon's lower-left corner.
        SyncVisualTheme.DrawStatusBadge(canvas, badgeSize, phase.Value, spinnerFrame, false, false);

        return result;
    }

    internal static RectangleF GetCompactBadgeBounds()
    {
        return new RectangleF(3f, 32f, 5f, 5f);
    }

    /// <summary>
    /// Layers a 2 px offset translucent shadow, a vertical white gradient, a light border, and a
    /// highlight over roughly the top third. For 34 px bounds that highlight is (4, 3, 30, 11).
    /// </summary>
    private static void DrawIconCard(Graphics canvas, Rectangle bounds)
    {
        using var shadowPath = CreateRoundedPath(new Rectangle(bounds.X + 2, bounds.Y + 2, bounds.Width, bounds.Height), 8);
        using var shadowBrush = new SolidBrush(Color.FromArgb(18, 18, 27, 44));
        canvas.FillPath(shadowBrush, shadowPath);

        using var path = CreateRoundedPath(bounds, 8);
        using var gradient = new System.Drawing.Drawing2D.LinearGradientBrush(
            bounds,
            Color.FromArgb(248, 255, 255, 255),
            Color.FromArgb(220, 238, 243, 250),
            System.Drawing.Drawing2D.LinearGradientMode.Vertical);
        canvas.FillPath(gradient, path);

        using var border = new Pen(Color.FromArgb(220, 226, 238, 250), 1.2f);
        canvas.DrawPath(border, path);

        var highlightBounds = new Rectangle(bounds.X + 2, bounds.Y + 2, bounds.Width - 4, bounds.Height / 3);
        using var highlight = new System.Drawing.Drawing2D.LinearGradientBrush(
            highlightBounds,
            Color.FromArgb(130, 255, 255, 255),
            Color.FromArgb(0, 255, 255, 255),
            System.Drawing.Drawing2D.LinearGradientMode.Vertical);
        using var highlightPath = CreateRoundedPath(highlightBounds, 6);
        canvas.FillPath(highlight, highlightPath);
    }

    private static void DrawIcon(Graphics canvas, Bitmap baseBitmap, Rectangle bounds)
    {
        using var iconPath = CreateRoundedPath(bounds, 8);
        // Clipping to the same rounded path trims the square icon's corners to the card shape. The
        // clip is reset so the rim and the badge draw unclipped.
        canvas.SetClip(iconPath);
        canvas.DrawImage(baseBitmap, bounds);
        canvas.ResetClip();

        using var rim = new Pen(Color.FromArgb(220, 240, 246, 255), 1.1f);
        canvas.DrawPath(rim, iconPath);
    }

    /// <summary>
    /// Traces four quarter arcs clockwise from the top-left corner at 180°. AddArc joins
    /// consecutive arcs with straight edges. With radius 8 each corner box is 16 px, so for bounds
    /// at X 2 and width 34 the arcs span X 2 to 18 and X 20 to 36.
    /// </summary>
    private static System.Drawing.Drawing2D.GraphicsPath CreateRoundedPath(Rectangle bounds, int radius)
    {
        var path = new System.Drawing.Drawing2D.GraphicsPath();
        var diameter = radius * 2;
        var arc = new Rectangle(bounds.X, bounds.Y, diameter, diameter);
        path.AddArc(arc, 180, 90);
        arc.X = bounds.Right - diameter;
        path.AddArc(arc, 270, 90);
        arc.Y = bounds.Bottom - diameter;
        path.AddArc(arc, 0, 90);
        arc.X = bounds.X;
        path.AddArc(arc, 90, 90);
        path.CloseFigure();
        return path;
    }
}
