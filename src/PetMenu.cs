/*
 * Builds the pet's context menu in one constructor pass. It holds a title, size and speed sliders,
 * a reset, mode items, an optional submenu of the role's own actions, then library and close. Each
 * time it opens, it caps its height to the work area and sets check marks from the pet's current
 * state, and closing saves preferences. Sliders pass whole percents to pet callbacks.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace Telrilio.Helper {
    enum PetMode { Roam, Rest, Follow, Original }

    sealed class PetMenu : ContextMenu {
        readonly Slider size, speed;
        readonly MenuItem roam, rest, follow;
        /// <summary>
        /// Keeps each action's item so the Opened handler can tick the one equal to pet.Selected.
        /// </summary>
        readonly Dictionary<ActionData, MenuItem> originals = new Dictionary<ActionData, MenuItem>();

        internal PetMenu(Pet pet, RolePack role) {
            Appearance.Apply(this);
            Style = (Style)FindResource("PetMenu");
            var title = new TextBlock { Text = role.Name, FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 3, 0, 4), MaxWidth = 260, TextTrimming = TextTrimming.CharacterEllipsis };
            title.SetResourceReference(TextBlock.ForegroundProperty, "Lilac");
            // Disabled so it cannot be clicked. The tooltip shows the full name when it is trimmed
            // at 260 pixels.
            Items.Add(new MenuItem { Header = title, IsEnabled = false, ToolTip = role.Name });
            this.size = AddSlider("petSize", 60, 150, pet.SizePercent, pet.SetSize);
            this.speed = AddSlider("petSpeed", 50, 200, pet.SpeedPercent, pet.SetSpeed);
            // Setting Value raises ValueChanged, so the captions update and SetSize and SetSpeed
            // receive 100.
            Add(MenuStrings.Text("resetControls"), delegate { size.Value = 100; speed.Value = 100; });
            Items.Add(new Separator());
            // Roaming and following are disabled when the role has no Walk.
            roam = Add(MenuStrings.Text("roam"), pet.Roam); roam.IsEnabled = role.Walk != null;
            rest = Add(Words.Get(8), pet.Rest); follow = Add(MenuStrings.Text("follow"), pet.ToggleFollow); follow.IsEnabled = role.Walk != null;
            if (role.Actions.Count > 0) { MenuItem original = new MenuItem { Header = MenuStrings.Text("originalActions") + " (" + role.Actions.Count + ")" }; Dictionary<string, int> seen = new Dictionary<string, int>();
                // With activities present, raw names are shown. Otherwise the number passed to
                // ActionName is the action's 1-based position, since originals.Count is read
                // before the Add. A repeated label gets a counter, so a second "Jump" shows as
                // "Jump · 2".
                foreach (ActionData action in role.Actions) { string label = role.Activities.Count > 0 ? action.name : MenuStrings.ActionName(action.name, originals.Count + 1); int count; seen.TryGetValue(label, out count); seen[label] = ++count; MenuItem item = new MenuItem { Header = count == 1 ? label : label + " · " + count, ToolTip = action.name }; item.Click += delegate { pet.Play(action); }; original.Items.Add(item); originals.Add(action, item); } Items.Add(original); }
            Items.Add(new Separator()); Add(Words.Get(6), Program.ShowLibrary); Add(Words.Get(9), pet.Close);
            // The height is the work area less 24, but at least 120. A work area 1040 high gives
            // 1016, which is also stored as the MenuHeight resource.
            Opened += delegate { MaxHeight = Math.Max(120, pet.WorkArea().Height - 24); Resources["MenuHeight"] = MaxHeight;
                roam.IsChecked = pet.AutomaticRoaming; follow.IsChecked = pet.Mode == PetMode.Follow; rest.IsChecked = pet.Mode == PetMode.Rest;
                foreach (var item in originals) item.Value.IsChecked = item.Key == pet.Selected; };
            // Saving on close persists slider and mode changes made while the menu was open.
            Closed += delegate { pet.SavePreferences(); };
        }
        MenuItem Add(string label, Action run) { MenuItem item = new MenuItem { Header = label }; item.Click += delegate { run(); }; Items.Add(item); return item; }
        Slider AddSlider(string key, int min, int max, int initial, Action<int> changed) {
            string name = MenuStrings.Text(key);
            StackPanel panel = new StackPanel { MinWidth = 160, Margin = new Thickness(2, 2, 2, 3) };
            TextBlock caption = new TextBlock { Text = name + "   " + initial + "%" };
            Slider slider = new Slider { Minimum = min, Maximum = max, Value = initial, TickFrequency = 5, SmallChange = 5, LargeChange = 10, IsSnapToTickEnabled = true, IsMoveToPointEnabled = true };
            AutomationProperties.SetName(slider, name);
            // Snapping gives steps of 5 counted from the minimum. The value is rounded to an int
            // before the caption and the callback use it.
            slider.ValueChanged += delegate(object sender, RoutedPropertyChangedEventArgs<double> e) { int percent = (int)Math.Round(e.NewValue); caption.Text = name + "   " + percent + "%"; changed(percent); };
            panel.Children.Add(caption); panel.Children.Add(slider);
            // StaysOpenOnClick keeps the menu open while the slider is dragged.
            MenuItem item = new MenuItem { Header = panel, StaysOpenOnClick = true };
            // Left and Right arrows move the slider by 5. Marking the event handled stops the menu
            // from using those keys to move between items or submenus.
            item.PreviewKeyDown += delegate(object sender, KeyEventArgs e) { if (e.Key == Key.Left || e.Key == Key.Right) { slider.Value += e.Key == Key.Right ? 5 : -5; e.Handled = true; } };
            Items.Add(item); return slider;
        }
    }
}
