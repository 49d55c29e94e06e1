using System;
using System.Windows.Forms;
/// <summary>
/// The date box of every page: shows days the Turkish way (gün.ay.yıl) whatever the system culture,
/// also where a page asks for the short form.
/// </summary>
public class TurkishDateTimePicker : DateTimePicker {
 public const string DayFormat = "dd.MM.yyyy";
 public TurkishDateTimePicker() { base.Format = DateTimePickerFormat.Custom; base.CustomFormat = DayFormat; }
 /// <summary>Short keeps the Turkish day form; Custom and Time pass through.</summary>
 public new DateTimePickerFormat Format {
  get { return base.Format == DateTimePickerFormat.Custom && base.CustomFormat == DayFormat ? DateTimePickerFormat.Short : base.Format; }
  set { if (value == DateTimePickerFormat.Short) { base.Format = DateTimePickerFormat.Custom; base.CustomFormat = DayFormat; } else base.Format = value; }
 }
 /// <summary>The chosen day without its time, for the field that the caller names.</summary>
 public DateTime Date(string field) { return Value.Date; }
}
