using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Congregation.App;

/// <summary>
/// Observable VM for one public-talk schedule row. Carries the date's
/// formatted label plus every role name. The "current week" flag is kept on
/// the row so the XAML can highlight it via a bool binding instead of
/// juggling date comparisons.
/// </summary>
public sealed class PublicTalkRow : INotifyPropertyChanged
{
	/// <summary>
	/// These defaults give a plain, unhighlighted row.
	/// </summary>
	private FontAttributes _dateFontAttributes = FontAttributes.None;
	private Color _dateColor = Colors.Black;
	private Color _rowBackground = Colors.White;

	/// <summary>
	/// Strings start empty rather than null, so bound labels show nothing until a value is set.
	/// </summary>
	private string _speakerName = "";
	private string _speakerContact = "";
	private string _congregationName = "";
	private string _talkLabel = "";
	private string _songLabel = "";
	private string _notesGlyph = "";
	private string _hostConfirmGlyph = "";
	private Color _hostConfirmColor = Colors.Gray;
	private string _chairmanName = "";
	private string _readerName = "";
	private string _closingPrayerName = "";
	private string _hostName = "";

	public PublicTalkRow(DateOnly date)
	{
		Date = date;
		// The label is formatted once here; Date and DateLabel are get-only, so a row never
		// changes its date.
		DateLabel = ScheduleFormatting.FormatShortDate(date);
	}

	public DateOnly Date { get; }
	public string DateLabel { get; }
	/// <summary>
	/// This raises no change notice, unlike the other properties; a bound view keeps whatever value
	/// it read first.
	/// </summary>
	public bool IsCurrentWeek { get; set; }
	public Color DateColor
	{
		get => _dateColor;
		set => Set(ref _dateColor, value);
	}

	public Color RowBackground
	{
		get => _rowBackground;
		set => Set(ref _rowBackground, value);
	}

	public FontAttributes DateFontAttributes
	{
		get => _dateFontAttributes;
		set => Set(ref _dateFontAttributes, value);
	}
	public string SpeakerName
	{
		get => _speakerName;
		set => Set(ref _speakerName, value);
	}
	public string SpeakerContact
	{
		get => _speakerContact;
		set => Set(ref _speakerContact, value);
	}
	public string CongregationName
	{
		get => _congregationName;
		set => Set(ref _congregationName, value);
	}
	public string TalkLabel
	{
		get => _talkLabel;
		set => Set(ref _talkLabel, value);
	}
	public string SongLabel
	{
		get => _songLabel;
		set => Set(ref _songLabel, value);
	}
	public string NotesGlyph
	{
		get => _notesGlyph;
		set => Set(ref _notesGlyph, value);
	}

	/// <summary>
	/// Host-confirmation marker for the host column. Empty when no marker
	/// is set.
	/// </summary>
	public string HostConfirmGlyph
	{
		get => _hostConfirmGlyph;
		set => Set(ref _hostConfirmGlyph, value);
	}

	/// <summary>Color for <see cref="HostConfirmGlyph"/>; gray by default.</summary>
	public Color HostConfirmColor
	{
		get => _hostConfirmColor;
		set => Set(ref _hostConfirmColor, value);
	}
	public string ChairmanName
	{
		get => _chairmanName;
		set => Set(ref _chairmanName, value);
	}
	public string ReaderName
	{
		get => _readerName;
		set => Set(ref _readerName, value);
	}
	public string ClosingPrayerName
	{
		get => _closingPrayerName;
		set => Set(ref _closingPrayerName, value);
	}
	public string HostName
	{
		get => _hostName;
		set => Set(ref _hostName, value);
	}

	public event PropertyChangedEventHandler? PropertyChanged;

	private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
	{
		// Equal values raise no change notice, so setting a property to its current value never
		// triggers a redraw.
		if (EqualityComparer<T>.Default.Equals(field, value)) return;
		field = value;
		// The name comes from CallerMemberName, so each setter raises the notice for its own
		// property with no string literal.
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
	}
}
