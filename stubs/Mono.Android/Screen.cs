// Part of the Android stand-in host (a stand-in for the phone, not the real platform): the
// screen as text. It walks the visual tree of the page on top, prints what is visible, numbers
// each control that takes a touch, and adds the dialog shown and the service's notification.
// Generic: nothing here knows a particular page of the app.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Xamarin.CommunityToolkit.Effects;
using Xamarin.Forms;

namespace Android.StandIn
{
    sealed class Control
    {
        public string Text;
        public Action Tap;
        public Action<string> Type;
        public Action LongPress;
    }

    sealed class Screen
    {
        static readonly ConditionalWeakTable<ItemsView, Dictionary<object, View>> rows = new ConditionalWeakTable<ItemsView, Dictionary<object, View>>();

        readonly StringBuilder text = new StringBuilder();
        public readonly List<Control> Controls = new List<Control>();

        public string Text => text.ToString();

        /// <summary>Renders the screen; call on the UI thread.</summary>
        public static Screen Render(StandInOS os)
        {
            var s = new Screen();
            if (!os.Foreground)
            {
                s.Line("== Home screen ==");
                s.Line($"({os.AppLabel} is in the background; type open)");
            }
            else
            {
                var page = os.Forms.Chain().LastOrDefault();
                s.Line($"== {(page ?? (object)os.Activity)?.GetType().Name} ==");
                if (page != null)
                {
                    if (NavigationPage.GetHasNavigationBar(page) && !string.IsNullOrEmpty(page.Title)) s.Line(page.Title);
                    s.Walk(page, false);
                }
                if (os.ShownDialog is Dialog d) s.Dialog(d);
            }
            if (os.Notification is Android.App.Notification n)
            {
                s.Line($"-- notification: {n.Title} --");
                s.Line(n.Text);
                if (n.ActionTitle != null) s.Line($"[stop: {n.ActionTitle}]");
            }
            return s;
        }

        void Line(string line) => text.Append(line).Append('\n');

        void Add(string label, Control c, bool enabled = true)
        {
            Controls.Add(c);
            c.Text = label;
            Line($"[{Controls.Count}: {label}]" + (enabled ? "" : " (disabled)") + (c.LongPress != null ? " (long press)" : ""));
            if (!enabled) { c.Tap = c.LongPress = null; c.Type = null; }
        }

        void Dialog(Dialog d)
        {
            Line($"-- {d.Kind}{(string.IsNullOrEmpty(d.Title) ? "" : ": " + d.Title)} --");
            if (!string.IsNullOrEmpty(d.Message)) Line(d.Message);
            if (d.IsPrompt)
                Line($"(type the text for {d.Buttons[0]}{(d.MaxLength >= 0 ? $", at most {d.MaxLength} characters" : "")}) " +
                     $"[!1: {d.Buttons[0]} with \"{d.Initial}\"]  [!2: {d.Buttons[1]}]");
            else
                Line(string.Join("  ", d.Buttons.Select((b, i) => $"[{i + 1}: {b}]")));
        }

        public static IEnumerable<Element> Children(Element e)
        {
            var logical = ((IElementController)e).LogicalChildren;
            if (logical.Count > 0) return logical;
            return e switch
            {
                ContentPage p when p.Content != null => new Element[] { p.Content },
                ContentView v when v.Content != null => new Element[] { v.Content },
                ScrollView v when v.Content != null => new Element[] { v.Content },
                Layout<View> l => l.Children,
                _ => Enumerable.Empty<Element>(),
            };
        }

        static bool Visible(Element e) => !(e is VisualElement v) || v.IsVisible;

        static string LabelText(Label l) => l.FormattedText != null ? string.Concat(l.FormattedText.Spans.Select(s => s.Text)) : l.Text;

        static string ImageName(ImageSource source) => source switch
        {
            FileImageSource f => f.File,
            FontImageSource f => Xamarin.Forms.Application.Current?.Resources.FirstOrDefault(r => Equals(r.Value, f.Glyph)).Key
                                 ?? string.Concat((f.Glyph ?? "").Select(ch => $"U+{(int)ch:X4}")),
            null => "image",
            _ => source.ToString(),
        };

        /// <summary>The texts a touchable view shows, for its label.</summary>
        static IEnumerable<string> Texts(Element e)
        {
            if (!Visible(e)) return Enumerable.Empty<string>();
            return e switch
            {
                Label l => new[] { LabelText(l) },
                Button b => new[] { b.Text },
                Entry en => new[] { en.Text },
                _ => Children(e).SelectMany(Texts),
            };
        }

        static string Join(IEnumerable<string> texts) => string.Join("  ", texts.Where(t => !string.IsNullOrWhiteSpace(t)));

        static Control Touch(View v)
        {
            var taps = v.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
            var longPress = TouchEffect.GetLongPressCommand(v);
            if (taps.Count == 0 && longPress == null) return null;
            var parameter = TouchEffect.GetLongPressCommandParameter(v);
            return new Control
            {
                Tap = taps.Count == 0 ? null : () => taps.ForEach(t => t.SendTapped(v)),
                LongPress = longPress == null ? null : () => { if (longPress.CanExecute(parameter)) longPress.Execute(parameter); },
            };
        }

        void Walk(Element e, bool inTouchable)
        {
            if (!Visible(e)) return;
            var touch = e is View view ? Touch(view) : null;
            switch (e)
            {
                case Label l:
                    if (touch != null) Add(LabelText(l), touch);
                    else if (!inTouchable && !string.IsNullOrEmpty(LabelText(l))) Line(LabelText(l));
                    return;
                case Entry en:
                    Add($"{en.Text}|{en.Placeholder}", new Control { Type = t => { en.Text = t; en.SendCompleted(); } }, en.IsEnabled);
                    return;
                case Switch sw:
                    Add(sw.IsToggled ? "on" : "off", new Control { Tap = () => sw.IsToggled = !sw.IsToggled }, sw.IsEnabled);
                    return;
                case Slider sl:
                    Add(FormattableString.Invariant($"{sl.Value:0.##} {sl.Minimum:0.##}..{sl.Maximum:0.##}"), new Control
                    {
                        Type = t =>
                        {
                            if (!double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v)) return;
                            ((ISliderController)sl).SendDragStarted();
                            sl.Value = Math.Clamp(v, sl.Minimum, sl.Maximum);
                            ((ISliderController)sl).SendDragCompleted();
                        },
                    }, sl.IsEnabled);
                    return;
                case Button b:
                    Add(b.Text, new Control { Tap = b.SendClicked }, b.IsEnabled);
                    return;
                case ImageButton ib:
                    Add(ImageName(ib.Source), new Control { Tap = ib.SendClicked }, ib.IsEnabled);
                    return;
                case ActivityIndicator ai:
                    if (ai.IsRunning) Line("(busy)");
                    return;
                case ProgressBar pb:
                    Line(FormattableString.Invariant($"progress {pb.Progress * 100:0}%"));
                    return;
                case ListView lv:
                    if (lv.IsRefreshing) Line("(refreshing)");
                    var cells = lv.TemplatedItems;
                    for (int i = 0; i < cells.Count; i++)
                    {
                        int index = i;
                        var cell = cells[i];
                        string row = cell switch
                        {
                            ViewCell vc => Join(Texts(vc.View)),
                            TextCell tc => Join(new[] { tc.Text, tc.Detail }),
                            _ => cell.BindingContext?.ToString(),
                        };
                        Add(row, new Control { Tap = () => lv.NotifyRowTapped(index, cell) });
                    }
                    return;
                // Items of an ItemsView are printed but get no number, so selecting an item, as a
                // CollectionView on a phone allows, cannot be done here. Gesture recognizers
                // inside their row views are not reachable either.
                case ItemsView iv:
                    foreach (var item in (iv.ItemsSource as IEnumerable)?.Cast<object>() ?? Enumerable.Empty<object>())
                        Line("- " + (Row(iv, item) is View rowView ? Join(Texts(rowView)) : item?.ToString()));
                    return;
            }
            if (touch != null)
            {
                var label = Join(Texts(e));
                if (label.Length == 0) label = Join(Descendants(e).OfType<ImageButton>().Select(i => ImageName(i.Source)));
                Add(label, touch);
                inTouchable = true;
            }
            if (e is RefreshView rv && rv.IsRefreshing) Line("(refreshing)");
            foreach (var child in Children(e).ToList()) Walk(child, inTouchable);
        }

        static IEnumerable<Element> Descendants(Element e) => Children(e).SelectMany(c => Descendants(c).Prepend(c));

        /// <summary>The view an ItemsView shows for an item, made once from its template (or selector).</summary>
        static View Row(ItemsView iv, object item)
        {
            if (item == null) return null;
            var cache = rows.GetValue(iv, _ => new Dictionary<object, View>(ReferenceEqualityComparer.Instance));
            if (!cache.TryGetValue(item, out var view))
            {
                var template = iv.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, iv) : iv.ItemTemplate;
                view = template?.CreateContent() as View;
                if (view != null) view.BindingContext = item;
                cache[item] = view;
            }
            return view;
        }
    }
}
