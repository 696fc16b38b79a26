/*
 * Builds the WPF pieces the application's windows share: themed brushes, labelled text, buttons
 * whose actions are guarded against exceptions, conversion of Unix seconds and hundredths amounts
 * to display strings, and one application-wide style dictionary. B reads the theme from
 * AppearancePrefs, which the static constructor loads first, and Text, Button and Form all get
 * their colors through it. Form is a dialog: callers append labelled inputs to Fields in the order
 * they call the builders, then call Submit to add the confirm and cancel buttons. Form takes its
 * look from the Window style that Theme installs, so Theme must run before any Form is created.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace ZalmeRia
{
    public static class UI
    {
        /// <summary>
        /// Runs once, before any UI member is first used, so B already sees the saved theme on its
        /// first call.
        /// </summary>
        static UI(){AppearancePrefs.Load();}
        /// <summary>
        /// Only the listed accent and light-accent hex strings are remapped, and only for the ocean
        /// and emerald themes; every other color or theme passes through unchanged. Example: with
        /// theme ocean, #7557F6 becomes #3185F6 and #9B88FF becomes #65A6FF. A new brush is parsed
        /// on every call, and an unparsable string makes the converter throw.
        /// </summary>
        public static Brush B(string c)
        {
            var color=c;
            bool accent=c=="#7557F6"||c=="#735AFF"||c=="#735aff";
            bool light=c=="#8265FF"||c=="#9B88FF";
            if(AppearancePrefs.Theme=="ocean"){if(accent)color="#3185F6";else if(light)color="#65A6FF";}
            else if(AppearancePrefs.Theme=="emerald"){if(accent)color="#16A978";else if(light)color="#3BC99A";}
            return (Brush)new BrushConverter().ConvertFromString(color);
        }
        public static TextBlock Text(string t,double size,string color)
        {
            // The bottom margin of 10 keeps texts that are stacked one after another apart.
            return new TextBlock{Text=t,FontSize=size,Foreground=B(color),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,10)};
        }
        public static Button Button(string t,Action a,bool primary=false)
        {
            // Primary buttons use accent colors that B remaps, so they follow the chosen theme;
            // other buttons keep fixed dark colors.
            var button=new Button{Content=t,Margin=new Thickness(0,0,8,8),Padding=new Thickness(14,9,14,9),
                Background=B(primary?"#7557F6":"#253044"),Foreground=Brushes.White,BorderBrush=B(primary?"#9B88FF":"#35405B"),
                BorderThickness=new Thickness(1),HorizontalContentAlignment=HorizontalAlignment.Center,Cursor=Cursors.Hand};
            // The click goes through Safe, so an exception thrown by the action shows a warning
            // box instead of escaping the event handler.
            button.Click+=(sender,e)=>Safe(a);
            return button;
        }
        /// <summary>
        /// Every exception from the action is caught and shown with its message, and nothing is
        /// rethrown, so the caller cannot tell whether the action finished.
        /// </summary>
        public static void Safe(Action a)
        {
            try{a();}
            catch(Exception ex){MessageBox.Show(ex.Message,"PS Club Manager",MessageBoxButton.OK,MessageBoxImage.Warning);}
        }
        /// <summary>
        /// Treats n as seconds since the Unix epoch in UTC and formats the result in the machine's
        /// local zone. Example: 3600 is one hour after the epoch, shifted by the local offset.
        /// </summary>
        public static string Time(long n)
        {
            var epoch=new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc);
            return epoch.AddSeconds(n).ToLocalTime().ToString("dd.MM.yyyy HH:mm");
        }
        /// <summary>
        /// Inverse of Time. The cast drops fractional seconds, and a DateTime of Unspecified kind
        /// is treated as local time by ToUniversalTime.
        /// </summary>
        public static long Unix(DateTime d)
        {
            return (long)(d.ToUniversalTime()-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds;
        }
        /// <summary>
        /// Amounts are held in hundredths. Example: 150000 becomes "1500.00", and the invariant
        /// culture keeps the dot as separator whatever the system locale.
        /// </summary>
        public static string Amount(long n)
        {
            return ((decimal)n/100m).ToString("0.00",CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Replaces the whole Application.Resources dictionary, so any resources set earlier are
        /// discarded.
        /// </summary>
        public static void Theme(Application app)
        {
            app.Resources=(ResourceDictionary)XamlReader.Parse("<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>\r\n <Style TargetType='Window'><Setter Property='Background' Value='#0A0A0F'/><Setter Property='Foreground' Value='#F4F1FF'/><Setter Property='FontFamily' Value='Segoe UI'/><Setter Property='FontSize' Value='14'/></Style>\r\n <Style TargetType='TextBox'><Setter Property='Background' Value='#171929'/><Setter Property='Foreground' Value='#F8F7FF'/><Setter Property='CaretBrush' Value='#22D3EE'/><Setter Property='BorderBrush' Value='#7964B5'/><Setter Property='Padding' Value='11,9'/><Setter Property='Margin' Value='0,0,0,14'/></Style>\r\n <Style TargetType='PasswordBox'><Setter Property='Background' Value='#171929'/><Setter Property='Foreground' Value='White'/><Setter Property='BorderBrush' Value='#7964B5'/><Setter Property='Padding' Value='11,9'/><Setter Property='Margin' Value='0,0,0,14'/></Style>\r\n <Style TargetType='ComboBox'><Setter Property='Foreground' Value='#101827'/><Setter Property='Padding' Value='8'/><Setter Property='Margin' Value='0,0,0,14'/><Setter Property='MinHeight' Value='36'/></Style>\r\n <Style TargetType='ComboBoxItem'><Setter Property='Foreground' Value='#101827'/><Setter Property='Background' Value='#FFFFFF'/><Setter Property='Padding' Value='8'/></Style>\r\n <Style TargetType='CheckBox'><Setter Property='Foreground' Value='#EAF0FA'/><Setter Property='Margin' Value='0,4,0,16'/></Style>\r\n <Style TargetType='DataGrid'><Setter Property='Background' Value='#141625'/><Setter Property='Foreground' Value='#F1EEFF'/><Setter Property='RowBackground' Value='#141625'/><Setter Property='AlternatingRowBackground' Value='#1A1D30'/><Setter Property='BorderBrush' Value='#307B65B2'/><Setter Property='BorderThickness' Value='1'/><Setter Property='GridLinesVisibility' Value='None'/><Setter Property='HeadersVisibility' Value='Column'/><Setter Property='RowHeight' Value='40'/><Setter Property='ColumnHeaderHeight' Value='42'/><Setter Property='CanUserAddRows' Value='False'/><Setter Property='IsReadOnly' Value='True'/><Setter Property='SelectionMode' Value='Single'/></Style>\r\n <Style TargetType='DataGridColumnHeader'><Setter Property='Background' Value='#25223B'/><Setter Property='Foreground' Value='#CDC5E7'/><Setter Property='Padding' Value='10'/><Setter Property='BorderThickness' Value='0'/></Style>\r\n <Style TargetType='DataGridCell'><Setter Property='Padding' Value='10,5'/><Setter Property='BorderThickness' Value='0'/></Style>\r\n <Style TargetType='Button'><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'><Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='10' Padding='{TemplateBinding Padding}'><ContentPresenter HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter Property='Opacity' Value='0.86'/></Trigger><Trigger Property='IsKeyboardFocused' Value='True'><Setter Property='BorderBrush' Value='#22D3EE'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.35'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>\r\n </ResourceDictionary>");
        }
    }
    /// <summary>
    /// A ComboBox displays Name through ToString, while Id carries the key that Form.Id reads back.
    /// </summary>
    public class Choice
    {
        public long Id;
        public string Name;
        public override string ToString(){return Name;}
    }
    public class Form : Window
    {
        public StackPanel Fields=new StackPanel();
        StackPanel buttons=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(0,14,0,0)};
        /// <summary>
        /// FindResource throws if Theme has not yet installed the Window style. Owner is set only
        /// when that window is visible, because WPF does not accept an owner that has not been
        /// shown.
        /// </summary>
        public Form(Window owner,string title)
        {
            Style=(Style)Application.Current.FindResource(typeof(Window));
            if(owner.IsVisible)Owner=owner;
            Title=title;
            Width=520;
            // Example: a 1040-pixel work area gives 990, and a 400-pixel one still gives the floor
            // of 500.
            MaxHeight=Math.Max(500,SystemParameters.WorkArea.Height-50);
            SizeToContent=SizeToContent.Height;
            WindowStartupLocation=WindowStartupLocation.CenterOwner;
            var root=new DockPanel{Margin=new Thickness(28)};
            Content=root;
            // DockPanel lays out children in the order they are added, so the buttons claim the
            // bottom strip first and stay visible.
            DockPanel.SetDock(buttons,Dock.Bottom);root.Children.Add(buttons);
            var header=UI.Text(title,25,"#FFFFFF");
            DockPanel.SetDock(header,Dock.Top);root.Children.Add(header);
            // As the last child, the ScrollViewer fills the remaining space, so only the field
            // list scrolls.
            root.Children.Add(new ScrollViewer{Content=Fields,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
        }
        public void Note(string t){Fields.Children.Add(UI.Text(t,13,"#9CADC5"));}
        public TextBox Input(string label,string value="")
        {
            Fields.Children.Add(UI.Text(label,13,"#B5C1D6"));
            var box=new TextBox{Text=value};
            Fields.Children.Add(box);
            return box;
        }
        public PasswordBox Password(string label)
        {
            Fields.Children.Add(UI.Text(label,13,"#B5C1D6"));
            var box=new PasswordBox();
            // The wrapper goes into the panel, while the inner box is returned so that the caller
            // can read the password.
            Fields.Children.Add(new PasswordField(box));
            return box;
        }
        public CheckBox Check(string label,bool value)
        {
            var box=new CheckBox{Content=label,IsChecked=value};
            Fields.Children.Add(box);
            return box;
        }
        public ComboBox Select(string label,IEnumerable<Choice> choices,long selected=0)
        {
            Fields.Children.Add(UI.Text(label,13,"#B5C1D6"));
            var combo=new ComboBox();
            foreach(var choice in choices)combo.Items.Add(choice);
            // If several choices share the Id, the last one wins. The default of 0 selects a
            // choice whose Id is 0, if there is one.
            foreach(Choice item in combo.Items)if(item.Id==selected)combo.SelectedItem=item;
            // Falls back to the first item. An empty list leaves nothing selected, which Id later
            // reports.
            if(combo.SelectedIndex<0&&combo.Items.Count>0)combo.SelectedIndex=0;
            Fields.Children.Add(combo);
            return combo;
        }
        public static long Id(ComboBox c)
        {
            // A null selection only arises when the list had no choices. The exception reaches the
            // user through Safe.
            if(c.SelectedItem==null)throw new Exception("Сначала заполните нужный справочник.");
            return ((Choice)c.SelectedItem).Id;
        }
        public void Submit(string label,Action a)
        {
            // DialogResult is set only after the action returns. If the action throws, Safe shows
            // the message and the form stays open for correction.
            buttons.Children.Add(UI.Button(label,()=>{a();DialogResult=true;},true));
            // Closing without setting DialogResult makes ShowDialog return false.
            buttons.Children.Add(UI.Button("Отмена",()=>Close()));
        }
    }
}
