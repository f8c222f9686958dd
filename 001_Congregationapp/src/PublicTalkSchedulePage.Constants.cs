/*
 * Shared constants for the schedule page: glyph strings, a 450 ms time window, and light/dark
 * color pairs for date text and row backgrounds, with a separate current variant of each; plus a
 * flag reset and a three-value host decision type.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using System;

namespace Congregation.App;public partial class PublicTalkSchedulePage : ContentPage
{
    /// <summary>
    /// Built from Unicode code points: U+2713 is a check mark and U+2022 a bullet.
    /// </summary>
    private static readonly string ConfirmedGlyph = char.ConvertFromUtf32(0x2713);
    private static readonly string NotesGlyphChar = char.ConvertFromUtf32(0x2022);
    private static readonly TimeSpan DoubleTapWindow = TimeSpan.FromMilliseconds(450);

    /// <summary>
    /// Colors come in Light/Dark pairs, so each appearance theme has its own value.
    /// </summary>
    private static readonly Color DateNormalLight = Color.FromArgb("#1A1A1A");
    private static readonly Color DateNormalDark = Color.FromArgb("#F0F0F0");
    private static readonly Color DateCurrentLight = Color.FromArgb("#0B5FD8");
    private static readonly Color DateCurrentDark = Color.FromArgb("#6FB3FF");
    private static readonly Color RowNormalLight = Colors.White;
    private static readonly Color RowNormalDark = Color.FromArgb("#1A1A2A");
    private static readonly Color RowCurrentLight = Color.FromArgb("#D7EBFF");
    private static readonly Color RowCurrentDark = Color.FromArgb("#243A55");

    /// <summary>
    /// Clears the suppression flag, so panel event handling is active again afterwards.
    /// </summary>
    private void ResumePanelEvents() { _suppressPanelEvents = false; }
    // ── host-decision flow ─────────────────────────────────────────

    private enum HostDecision
    {
        Approve,
        UnderReview,
        Reject,
    }
}
