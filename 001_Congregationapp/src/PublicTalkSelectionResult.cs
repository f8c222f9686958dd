/*
 * Immutable record holding nullable speaker and outline ids, plus optional name and title strings
 * that default to null.
 */
using System;

namespace Congregation.App;

public sealed record PublicTalkSelectionResult(
    Guid? SpeakerId,
    Guid? OutlineId,
    string? SpeakerNameOverride = null,
    string? OutlineTitleOverride = null);
