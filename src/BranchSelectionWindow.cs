/*
 * Modal dialog that lets the user choose a working branch from the rows the server returned. The
 * pre-selection order is the previous id, then a row flagged is_selected, then the first item.
 * Open stores the chosen Id in SelectedClub and closes with true, and Cancel closes with false.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace ZalmeRia
{
    public sealed class BranchChoice
    {
        public string Id, Name;
        public bool Selected;
        /// <summary>
        /// The ComboBox shows this text for each item.
        /// </summary>
        public override string ToString() { return Name; }
    }

    public sealed class BranchSelectionWindow : Window
    {
        public string SelectedClub;
        readonly ComboBox choices = new ComboBox();
        public BranchSelectionWindow(Window owner, object[] branches, string previous)
        {
            Owner = owner;
            Style = (Style)Application.Current.FindResource(typeof(Window));
            Title = "Выберите рабочий филиал";
            Width = 550; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
            var panel = new StackPanel { Margin = new Thickness(28) };
            Content = panel;
            panel.Children.Add(UI.Text("Рабочий филиал", 26, "#FFFFFF"));
            panel.Children.Add(UI.Text("Касса и локальная база каждого клуба хранятся отдельно. Выбор также изменит рабочий филиал этого аккаунта на сайте.", 14, "#A9B9D0"));
            // Each element is cast to a dictionary, so an element of any other type throws here.
            foreach (Dictionary<string, object> branch in branches)
            {
                string name = Convert.ToString(branch["name"]);
                object address;
                // The address is appended only when it is present and not empty.
                if (branch.TryGetValue("address", out address) && !string.IsNullOrEmpty(Convert.ToString(address))) name += " · " + Convert.ToString(address);
                var choice = new BranchChoice { Id = Convert.ToString(branch["id"]), Name = name,
                    Selected = branch.ContainsKey("is_selected") && Convert.ToBoolean(branch["is_selected"]) };
                choices.Items.Add(choice);
                if (choice.Id == previous) choices.SelectedItem = choice;
            }
            // The loop does not stop early, so if several rows are flagged the last one wins.
            if (choices.SelectedItem == null) foreach (BranchChoice choice in choices.Items) if (choice.Selected) choices.SelectedItem = choice;
            if (choices.SelectedItem == null && choices.Items.Count > 0) choices.SelectedIndex = 0;
            panel.Children.Add(choices);
            panel.Children.Add(UI.Button("Открыть филиал", () =>
            {
                var choice = choices.SelectedItem as BranchChoice;
                // An empty list leaves nothing selected and this throws.
                if (choice == null) throw new Exception("Нет доступных филиалов.");
                // Setting DialogResult closes the modal window.
                SelectedClub = choice.Id; DialogResult = true;
            }, true));
            panel.Children.Add(UI.Button("Отмена", () => { DialogResult = false; }, false));
        }
    }
}
