using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using PerfectAudioshots.Infrastructure.Interop;
using PerfectAudioshots.Types;

namespace PerfectAudioshots.Feedback;

/// <summary>
/// On-screen overlay in a corner of the work area: the recording panel with time and level, and a
/// message panel that hides itself after a few seconds. Never takes focus and lets clicks through.
/// </summary>
public partial class OsdWindow : Window
{
    const double EdgeMargin = 12;
    const double LevelFloorDb = -60;

    readonly DispatcherTimer _messageTimer = new();
    OsdCorner _corner;

    public OsdWindow()
    {
        InitializeComponent();
        SourceInitialized += (_, _) => MakeClickThrough();
        SizeChanged += (_, _) => Place();
        _messageTimer.Tick += (_, _) => HideMessage();
    }

    /// <summary>m:ss under an hour, h:mm:ss from an hour on.</summary>
    public static string FormatTime(TimeSpan time) => time.TotalHours >= 1
        ? $"{(int)time.TotalHours}:{time:mm\\:ss}"
        : $"{(int)time.TotalMinutes}:{time:ss}";

    public void ShowRecording(string title, string detail, OsdCorner corner)
    {
        RecordingTitle.Text = title;
        RecordingDetail.Text = detail;
        UpdateRecording(TimeSpan.Zero, 0);
        RecordingPanel.Visibility = Visibility.Visible;
        ShowIn(corner);
    }

    /// <summary>Refreshes the time and the level bar of the recording panel.</summary>
    public void UpdateRecording(TimeSpan elapsed, float level)
    {
        TimeText.Text = FormatTime(elapsed);
        // The peak is shown in decibels above a -60 dB floor, as the settings meters do.
        var db = level > 0 ? 20 * Math.Log10(level) : LevelFloorDb;
        LevelFill.Width = LevelTrack.ActualWidth * Math.Clamp((db - LevelFloorDb) / -LevelFloorDb, 0, 1);
    }

    public bool IsRecordingShown => RecordingPanel.Visibility == Visibility.Visible;

    public void HideRecording()
    {
        RecordingPanel.Visibility = Visibility.Collapsed;
        HideIfEmpty();
    }

    /// <summary>Shows a message for a few seconds; a later message replaces it and restarts the time.</summary>
    public void ShowMessage(string title, string text, bool error, OsdCorner corner)
    {
        MessageTitle.Text = title;
        MessageText.Text = text;
        MessageText.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        MessagePanel.BorderThickness = new Thickness(error ? 2 : 0);
        MessagePanel.Visibility = Visibility.Visible;
        // Errors stay longer: the overlay is the only place they are reported.
        _messageTimer.Interval = TimeSpan.FromSeconds(error ? 8 : 4);
        _messageTimer.Stop();
        _messageTimer.Start();
        ShowIn(corner);
    }

    void HideMessage()
    {
        _messageTimer.Stop();
        MessagePanel.Visibility = Visibility.Collapsed;
        HideIfEmpty();
    }

    void HideIfEmpty()
    {
        if (RecordingPanel.Visibility != Visibility.Visible && MessagePanel.Visibility != Visibility.Visible)
            Hide();
    }

    void ShowIn(OsdCorner corner)
    {
        _corner = corner;
        Place();
        Show();
        // Keeps the overlay above other topmost windows shown since, without activating it.
        NativeMethods.SetWindowPos(new WindowInteropHelper(this).Handle, NativeMethods.HwndTopmost, 0, 0, 0, 0,
            NativeMethods.SwpNoMove | NativeMethods.SwpNoSize | NativeMethods.SwpNoActivate);
    }

    /// <summary>Puts the window in the chosen corner of the primary work area.</summary>
    void Place()
    {
        var area = SystemParameters.WorkArea;
        var right = _corner is OsdCorner.TopRight or OsdCorner.BottomRight;
        var bottom = _corner is OsdCorner.BottomRight or OsdCorner.BottomLeft;
        Left = right ? area.Right - Width - EdgeMargin : area.Left + EdgeMargin;
        Top = bottom ? area.Bottom - ActualHeight - EdgeMargin : area.Top + EdgeMargin;
    }

    /// <summary>A tool window that is never activated and passes mouse clicks to what lies below.</summary>
    void MakeClickThrough()
    {
        var handle = new WindowInteropHelper(this).Handle;
        var style = NativeMethods.GetWindowLongPtr(handle, NativeMethods.GwlExStyle);
        NativeMethods.SetWindowLongPtr(handle, NativeMethods.GwlExStyle,
            style | NativeMethods.WsExTransparent | NativeMethods.WsExToolWindow | NativeMethods.WsExNoActivate);
    }
}
