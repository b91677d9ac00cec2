using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using BraroRa.App.ViewModels;

namespace BraroRa.App.Views;

/// <summary>
/// Conversation surface. Owns nothing but composition glue: keep the message list pinned to the
/// bottom while the user is following the latest exchange (and let them scroll back without the
/// view fighting them — the classic auto-scroll problem in chat UIs), and turn Enter into send
/// while leaving Shift+Enter as a newline.
/// </summary>
public partial class ChatView : UserControl
{
	// Chrome height subtracted from the window before the settings panel may grow:
	// padding, header, paths row, status line, input row and its card chrome. Pure arithmetic,
	// recomputed on resize only.
	private const double ReservedForTheRest = 340;
	/// <summary>
	/// Lower bound for the panel's MaxHeight on short windows.
	/// </summary>
	private const double PanelFloor = 140;

	// Whether the viewport is currently pinned to the newest message.
	private bool _stickToBottom = true;

	public ChatView()
	{
		InitializeComponent();

		// Tunnel on the box: the TextBox would otherwise handle bare Enter itself, so a bubble
		// listener would be too late. Shift+Enter passes through and stays a line break.
		InputBox.AddHandler(InputElement.KeyDownEvent, OnInputKeyDown, RoutingStrategies.Tunnel);

		// The list's inner ScrollViewer raises this event; it bubbles up to the list.
		MessageList.AddHandler(ScrollViewer.ScrollChangedEvent, OnScrollChanged);

		// Settings panel sizing is arithmetic on the view height, recomputed on each resize.
		SizeChanged += (_, e) => FitSettingsPanel(e.NewSize.Height);
	}

	/// <summary>
	/// Holds the bound as an upper bound: settings until there is no room, then it scrolls inside.
	/// </summary>
	private void FitSettingsPanel(double viewHeight)
	{
		// Example: a 600-high view gives 600 - 340 = 260; a 400-high view gives 60, which is
		// raised to the 140 floor so the panel never collapses.
		PanelScroll.MaxHeight = Math.Max(PanelFloor, viewHeight - ReservedForTheRest);
	}

	private void OnInputKeyDown(object? sender, KeyEventArgs e)
	{
		if (e.Key != Key.Return)
		{
			return;
		}

		if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
		{
			return;
		}

		// Marked handled before the send check, so bare Enter never inserts a newline, even when
		// sending is not allowed.
		e.Handled = true;

		// With no ChatViewModel as DataContext, Enter is swallowed and nothing is sent.
		if (DataContext is ChatViewModel vm && vm.SendCommand.CanExecute(null))
		{
			vm.SendCommand.Execute(null);
		}
	}

	private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
	{
		if (e.Source is not ScrollViewer viewport)
		{
			return;
		}

		// An upward move only unpins when the extent did not shrink and the viewport did not grow,
		// because either clamps the offset upward without the reader scrolling.
		if (e.OffsetDelta.Y < 0 && e.ExtentDelta.Y >= 0 && e.ViewportDelta.Y <= 0)
		{
			// Scrolled up without the content shrinking: a step away from the bottom.
			_stickToBottom = false;
		}
		else if (e.ExtentDelta.Y > 0)
		{
			// Content grew. If we were following the bottom, follow the new bottom.
			if (_stickToBottom)
			{
				// Asks for the full extent, past the real maximum of extent minus viewport; the
				// ScrollViewer clamps the offset, which lands it exactly at the bottom.
				viewport.Offset = viewport.Offset.WithY(viewport.Extent.Height);
			}
		}
		else if (e.ExtentDelta.Y == 0 && e.ViewportDelta.Y == 0)
		{
			// A resize of the viewport is not a scroll of the reader: otherwise dragging the
			// window would be read back as scrolling and silently change the following.
			_stickToBottom = viewport.Offset.Y >= viewport.Extent.Height - viewport.Viewport.Height - 4;
		}
	}
}
