/*
 * Wraps a search TextBox, a Popup and a ListBox into a single-item picker over a caller-supplied
 * list of items. Typing filters the items with the match predicate and opens the popup only when
 * something matches, and any user edit clears Selected. An item is committed by clicking it, by
 * Enter in either control or through SetSelected. The _suppressTextChanged flag lets programmatic
 * text changes skip the filter-and-clear path. Losing focus outside the list closes the popup and
 * puts the committed item's text back, or empties the box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace WineScore.App;

/// <summary>
/// Searchable single-pick combo built from a search TextBox, a Popup with a results
/// ListBox and an optional dropdown toggle button.
/// </summary>
public sealed class SearchableCombo<TItem> where TItem : class
{
    private const int DefaultMaxResults = 30;

    private readonly TextBox _searchBox;
    private readonly Popup _popup;
    private readonly ListBox _resultsList;
    private readonly List<TItem> _allItems;
    private readonly Func<TItem, string> _displayText;
    /// <summary>
    /// Called with an item and the current search text; returns whether that item belongs in the
    /// results.
    /// </summary>
    private readonly Func<TItem, string, bool> _matches;
    private readonly int _maxResults;
    /// <summary>
    /// Receives the trimmed search text when Enter is pressed with no item committed and no open
    /// results.
    /// </summary>
    private readonly Action<string>? _onEnterWithNoMatch;
    /// <summary>
    /// Set only while SetText runs, so that the TextChanged raised by assigning Text is ignored.
    /// </summary>
    private bool _suppressTextChanged;

    public TItem? Selected { get; private set; }

    /// <summary>
    /// Stores allItems by reference, so items added later through AddItem or directly to the
    /// caller's list appear in the next filter. Handlers are wired once here and never detached.
    /// </summary>
    public SearchableCombo(
        TextBox searchBox,
        Popup popup,
        ListBox resultsList,
        List<TItem> allItems,
        Func<TItem, string> displayText,
        Func<TItem, string, bool> matches,
        ButtonBase? dropdownToggle = null,
        int maxResults = DefaultMaxResults,
        Action<string>? onEnterWithNoMatch = null)
    {
        _searchBox = searchBox;
        _popup = popup;
        _resultsList = resultsList;
        _allItems = allItems;
        _displayText = displayText;
        _matches = matches;
        _maxResults = maxResults;
        _onEnterWithNoMatch = onEnterWithNoMatch;

        _searchBox.TextChanged += OnTextChanged;
        _searchBox.PreviewKeyDown += OnSearchPreviewKeyDown;
        _searchBox.LostFocus += OnSearchLostFocus;
        _resultsList.PreviewMouseLeftButtonUp += OnResultClick;
        _resultsList.KeyDown += OnResultsKeyDown;
        if (dropdownToggle is not null)
        {
            dropdownToggle.Click += OnDropdownToggleClick;
        }
    }

    private void OnDropdownToggleClick(object? sender, RoutedEventArgs e) => ShowDropdown();

    private void ShowDropdown()
    {
        var term = _searchBox.Text;
        // A blank term lists every item, with no _maxResults cap. A non-blank term is filtered and
        // capped, so with 50 items and the default cap, typing gives at most 30 rows while the
        // toggle on an empty box gives 50.
        var source = string.IsNullOrWhiteSpace(term)
            ? _allItems
            : _allItems.Where(item => _matches(item, term)).Take(_maxResults);
        _resultsList.ItemsSource = source.ToList();
        // As when typing, nothing matching keeps the popup closed, so Enter still reaches the
        // free-text handler.
        _popup.IsOpen = _resultsList.Items.Count > 0;
        _searchBox.Focus();
    }

    /// <summary>
    /// Passing null clears both the selection and the text. SetText keeps OnTextChanged from
    /// undoing the new Selected.
    /// </summary>
    public void SetSelected(TItem? item)
    {
        Selected = item;
        SetText(item is null ? string.Empty : _displayText(item));
    }

    /// <summary>Adds an item to the underlying pool.</summary>
    public void AddItem(TItem item) => _allItems.Add(item);

    public void Focus() => _searchBox.Focus();

    private void SetText(string text)
    {
        _suppressTextChanged = true;
        _searchBox.Text = text;
        // The caret goes to the end of the new text, so further typing appends to it.
        _searchBox.CaretIndex = text.Length;
        _suppressTextChanged = false;
    }

    private void OnTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_suppressTextChanged)
        {
            return;
        }

        // Any user-driven edit invalidates the previously picked item until a new one
        // is committed with Enter or a click.
        Selected = null;

        var term = _searchBox.Text;
        // Whitespace-only text closes the popup, but Selected has already been cleared above.
        if (string.IsNullOrWhiteSpace(term))
        {
            _popup.IsOpen = false;
            return;
        }

        var matches = _allItems.Where(item => _matches(item, term)).Take(_maxResults).ToList();
        _resultsList.ItemsSource = matches;
        _popup.IsOpen = matches.Count > 0;
    }

    /// <summary>
    /// Shared commit path for click and Enter. It sets Selected before SetText, and the suppressed
    /// TextChanged leaves that value in place.
    /// </summary>
    private void Select(TItem item)
    {
        Selected = item;
        SetText(_displayText(item));
        _popup.IsOpen = false;
        _searchBox.Focus();
    }

    private void OnResultClick(object? sender, MouseButtonEventArgs e)
    {
        if (_resultsList.SelectedItem is TItem item)
        {
            Select(item);
        }
    }

    /// <summary>
    /// Runs as a preview handler, so Down and Enter are dealt with here before the TextBox
    /// processes them.
    /// </summary>
    private void OnSearchPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // First Down with popup closed pops up the filtered list (mirrors clicking the
        // toggle). The second Down moves into the list.
        if (e.Key == Key.Down && !_popup.IsOpen)
        {
            ShowDropdown();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Down && _resultsList.Items.Count > 0)
        {
            _resultsList.SelectedIndex = 0;
            (_resultsList.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem)?.Focus();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && _popup.IsOpen && _resultsList.Items.Count > 0)
        {
            // Enter commits the highlighted (or first) match.
            var highlighted = _resultsList.SelectedItem as TItem ?? _resultsList.Items[0] as TItem;
            if (highlighted is not null)
            {
                Select(highlighted);
            }
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && !_popup.IsOpen && Selected is null
            && !string.IsNullOrWhiteSpace(_searchBox.Text) && _onEnterWithNoMatch is not null)
        {
            // Free text without a picked item is handed over to the owner.
            e.Handled = true;
            _onEnterWithNoMatch(_searchBox.Text.Trim());
        }
        else if (e.Key == Key.Escape)
        {
            _popup.IsOpen = false;
        }
    }

    /// <summary>
    /// Handles keys while focus is inside the list, after Down has moved it there.
    /// </summary>
    private void OnResultsKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (_resultsList.SelectedItem is TItem item)
            {
                Select(item);
                e.Handled = true;
                return;
            }
        }

        // Escape returns focus to the search box, so typing can continue without a click.
        if (e.Key == Key.Escape)
        {
            _popup.IsOpen = false;
            _searchBox.Focus();
        }
    }

    /// <summary>
    /// While keyboard focus is inside the results list, the popup and the text are left alone. Any
    /// other focus loss drops uncommitted typing and restores the committed item's text.
    /// </summary>
    private void OnSearchLostFocus(object? sender, RoutedEventArgs e)
    {
        if (!_resultsList.IsKeyboardFocusWithin)
        {
            _popup.IsOpen = false;
            SetText(Selected is null ? string.Empty : _displayText(Selected));
        }
    }
}
