/*
 * Holds a pick's outcome: an optional person id and optional note.
 */
using System;

namespace Congregation.App;

public sealed record PersonSelectionResult(Guid? PersonId, string? Note);
