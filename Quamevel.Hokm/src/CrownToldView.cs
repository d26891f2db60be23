namespace Quamevel.Hokm;

using System;
using System.Collections.Generic;
using Godot;

/// <summary>
/// Explains the crown on the hokm screen: what the chair is, that the hakem
/// names the trump, how the first hakem is found, and that the crown moves
/// when the hakem's side loses.
/// <para><b>shape:</b> a card placed beside the crown and the hakem's chair,
/// a gap away from them; where that does not fit, centred on the crown, below
/// it or else above it. <b>what it's about:</b> the chair, and the hakem's
/// name. <b>removal:</b> a tap anywhere closes it.</para>
/// </summary>
public sealed partial class CrownToldView : Control
{
	static readonly string[] Told = [
		"the crown hangs over the hakem's chair.",
		"the hakem takes the first five cards and names the hokm, the suit that beats every other.",
		"the first ace dealt names the first hakem.",
		"while the hakem's side wins the round, the crown stays. when it loses, the crown passes to the next chair.",
	];

	readonly ITableSource _source;
	readonly Func<TableLayout> _layout;
	Control? _panel;

	public CrownToldView(ITableSource source, Func<TableLayout> layout)
	{
		(_source, _layout) = (source, layout);
		// Closed, input passes through to the table; Open takes it.
		MouseFilter = MouseFilterEnum.Ignore;
		SetAnchorsPreset(LayoutPreset.FullRect);
	}

	public bool IsOpen => _panel is not null;

	/// <summary>Open, anchored at the crown's rect with the hakem's chair's, in
	/// the table's coordinates. Beside them, on the side away from the table's
	/// centre, when the card fits there; otherwise centred on the crown, below
	/// it if there is room, else above it.</summary>
	public void Open(Rect2 crown, Rect2 chair)
	{
		// Reopening drops the old card first, so at most one card is ever a child.
		Close();
		var l = _layout();
		var band = l.Height;
		var title = Mathf.RoundToInt(band * 0.032f);
		var body = Mathf.RoundToInt(band * 0.027f);
		var small = Mathf.RoundToInt(band * 0.023f);
		var width = Mathf.Min(l.Width * 0.5f, band * 0.78f);
		var inset = title * 1.1f;
		var room = width - inset * 2f;
		// The card's height follows the hakem's line and the paragraphs.
		// The prose is translated once and kept with its row, so the card
		// measured is the card drawn.
		var rtl = Words.Rtl;
		var align = rtl ? HorizontalAlignment.Right : HorizontalAlignment.Left;
		// Your own chair reads as "you"; a missing name falls back to "that chair".
		var who = _source.View.Hakem == _source.View.Me
			? Words.T("you are the hakem this round.")
			: Words.T("{0} is the hakem this round.", _source.NameOf(_source.View.Hakem) ?? "that chair");
		// The hakem's line is shrunk to fit the inner width, and its size also sets where it is
		// drawn.
		var whoSize = Look.Fits(Look.Bold, who, body, room);
		var rows = new List<(float y, string text)>();
		// Paragraphs start below the title and the hakem's line; each row keeps its y, so the
		// paint pass reuses the measured layout.
		var y = title * 2.5f + body * 1.9f;
		foreach (var faq in Told)
		{
			var text = Words.T(faq); // the card below draws the same string
			rows.Add((y, text));
			y += Look.Serif.GetMultilineStringSize(text, align, room, small).Y + small * 0.7f;
		}
		// Height is the last row's end plus a bottom pad, so the panel matches the text measured.
		var height = y + title * 0.5f;
		var margin = band * 0.02f;
		var gap = band * 0.045f;
		var anchor = chair.Merge(crown);
		var left = anchor.Position.X - gap - width; // beside the anchor, a gap out
		var right = anchor.End.X + gap;
		// The card goes on the side away from the table's centre: an anchor right of centre puts
		// it to the left, so it never covers the middle.
		var x = anchor.GetCenter().X > l.Width / 2f ? left : right;
		// Beside only if the whole card stays a margin inside both edges; no vertical test, since
		// the y below is clamped.
		var beside = x >= margin && x + width <= l.Width - margin;
		// Otherwise centred on the crown: below it if the card fits, else above.
		var under = crown.End.Y + gap;
		var panel = new Drawn { Size = new(width, height), MouseFilter = MouseFilterEnum.Ignore };
		panel.Position = beside
			? new(x, Mathf.Clamp(crown.Position.Y, margin, band - height - margin))
			: under + height <= band - margin
				? new Vector2(Mathf.Clamp(crown.GetCenter().X - width / 2f, margin, l.Width - width - margin), under)
				: new(Mathf.Clamp(crown.GetCenter().X - width / 2f, margin, l.Width - width - margin),
					Mathf.Max(margin, crown.Position.Y - gap - height));
		panel.Paint = (c, s) =>
		{
			Tiles.DrawPanel(c, s);
			c.DrawString(Look.Bold, new(inset, title * 1.7f), Words.T("the hakem's crown"), HorizontalAlignment.Center,
				room, title, Tiles.Cobalt);
			c.DrawString(Look.Bold, new(inset, title * 2.5f + whoSize), who, HorizontalAlignment.Center, room,
				whoSize, Tiles.RedInk);
			foreach (var (py, text) in rows)
				c.DrawMultilineString(Look.Serif, new(inset, py + small), text, align, room, small,
					modulate: Tiles.InkSoft);
		};
		AddChild(panel);
		_panel = panel;
		// Open the view catches every tap on the table, so any tap closes the card instead of
		// reaching the table.
		MouseFilter = MouseFilterEnum.Stop;
	}

	public void Close()
	{
		_panel?.QueueFree();
		_panel = null;
		MouseFilter = MouseFilterEnum.Ignore;
	}

	public override void _GuiInput(InputEvent @event)
	{
		// Taps pass only while a card is open; the event is accepted so the closing tap does
		// nothing else.
		if (_panel is null || !NarasToldView.Tapped(@event)) return;
		Close();
		AcceptEvent();
	}
}
