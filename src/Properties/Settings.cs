/*
 * The user settings, kept per user between sessions: connection, terminal, language, window layout
 * and scope colours. Save writes them back.
 */
namespace WPC40.Properties
{
    /// <summary>
    /// Holds every setting as a value of one ApplicationSettingsBase instance. Each property reads
    /// and writes its value through the base indexer, using a key equal to the property name. The
    /// base class finds the settings by reflection over the properties that carry a settings
    /// attribute, so a key that differs from its property name throws
    /// SettingsPropertyNotFoundException. Values set here stay in memory until Save is called on
    /// Default.
    /// </summary>
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// The instance is created once, when the type is first used, so every caller of Default
        /// shares one instance and one set of unsaved changes. Synchronized marks that instance so
        /// that access to its values is locked, and it returns the same object, which is why the
        /// cast to Settings holds.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        /// <summary>
        /// Returns the shared instance without reloading from disk, so a reader sees values that
        /// other code has set but not yet saved.
        /// </summary>
        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// UserScopedSetting keeps the value per Windows user and lets the program write it.
        /// DefaultSettingValue is text that the property's type converter turns into the value used
        /// until one has been saved; here it becomes the bool false.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool AutoIDenabled
        {
            // The indexer returns object, so the value is unboxed here, and a stored value of any
            // other type makes this cast throw InvalidCastException.
            get { return ((bool)(this["AutoIDenabled"])); }
            // Setting through the indexer first raises SettingChanging, which a handler can
            // cancel, and then PropertyChanged. Nothing reaches the settings file before Save.
            set { this["AutoIDenabled"] = value; }
        }

        /// <summary>
        /// The key keeps the property's spelling, TerminalEnabeled, so renaming the property or the
        /// string alone breaks the lookup.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool TerminalEnabeled
        {
            get { return ((bool)(this["TerminalEnabeled"])); }
            set { this["TerminalEnabeled"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool AutoBaud
        {
            get { return ((bool)(this["AutoBaud"])); }
            set { this["AutoBaud"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool HalfDuplex
        {
            get { return ((bool)(this["HalfDuplex"])); }
            set { this["HalfDuplex"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ShowTabAll
        {
            get { return ((bool)(this["ShowTabAll"])); }
            set { this["ShowTabAll"] = value; }
        }

        /// <summary>
        /// Baudrate, DesiredBaudrate and DesiredBaudrateString are three separate keys. Each setter
        /// writes only its own key, so setting one leaves the others unchanged. All three start
        /// from the text 19200: two become the int 19200 and one stays the string "19200".
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("19200")]
        public int Baudrate
        {
            get { return ((int)(this["Baudrate"])); }
            set { this["Baudrate"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("19200")]
        public int DesiredBaudrate
        {
            get { return ((int)(this["DesiredBaudrate"])); }
            set { this["DesiredBaudrate"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("19200")]
        public string DesiredBaudrateString
        {
            get { return ((string)(this["DesiredBaudrateString"])); }
            set { this["DesiredBaudrateString"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int ScopeTemplate
        {
            get { return ((int)(this["ScopeTemplate"])); }
            set { this["ScopeTemplate"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string Port
        {
            get { return ((string)(this["Port"])); }
            set { this["Port"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string LastFwPath
        {
            get { return ((string)(this["LastFwPath"])); }
            set { this["LastFwPath"] = value; }
        }

        /// <summary>
        /// The type converter of CultureInfo turns the default text en-US into the culture of that
        /// name.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("en-US")]
        public global::System.Globalization.CultureInfo Language
        {
            get { return ((global::System.Globalization.CultureInfo)(this["Language"])); }
            set { this["Language"] = value; }
        }

        /// <summary>
        /// The System.Drawing font converter parses the default text, so "Consolas, 10pt" gives the
        /// family Consolas at a size of 10 points. The value is a System.Drawing.Font, not a WPF
        /// font type.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Consolas, 10pt")]
        public global::System.Drawing.Font Font
        {
            get { return ((global::System.Drawing.Font)(this["Font"])); }
            set { this["Font"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int ScopeLineWidth
        {
            get { return ((int)(this["ScopeLineWidth"])); }
            set { this["ScopeLineWidth"] = value; }
        }

        /// <summary>
        /// The scope colours are System.Drawing colours. The converter reads a known colour name
        /// such as Red, or, as in ScopeGridColor below, three comma-separated numbers.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Red")]
        public global::System.Drawing.Color ScopeColorCh1
        {
            get { return ((global::System.Drawing.Color)(this["ScopeColorCh1"])); }
            set { this["ScopeColorCh1"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Blue")]
        public global::System.Drawing.Color ScopeColorCh2
        {
            get { return ((global::System.Drawing.Color)(this["ScopeColorCh2"])); }
            set { this["ScopeColorCh2"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Green")]
        public global::System.Drawing.Color ScopeColorCh3
        {
            get { return ((global::System.Drawing.Color)(this["ScopeColorCh3"])); }
            set { this["ScopeColorCh3"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Fuchsia")]
        public global::System.Drawing.Color ScopeColorCh4
        {
            get { return ((global::System.Drawing.Color)(this["ScopeColorCh4"])); }
            set { this["ScopeColorCh4"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("DarkCyan")]
        public global::System.Drawing.Color ScopeColorCursor1
        {
            get { return ((global::System.Drawing.Color)(this["ScopeColorCursor1"])); }
            set { this["ScopeColorCursor1"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("DarkMagenta")]
        public global::System.Drawing.Color ScopeColorCursor2
        {
            get { return ((global::System.Drawing.Color)(this["ScopeColorCursor2"])); }
            set { this["ScopeColorCursor2"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("GhostWhite")]
        public global::System.Drawing.Color ScopeBackgColor
        {
            get { return ((global::System.Drawing.Color)(this["ScopeBackgColor"])); }
            set { this["ScopeBackgColor"] = value; }
        }

        /// <summary>
        /// "59, 59, 59" is read as red 59, green 59 and blue 59 with full alpha, which gives an
        /// opaque dark grey instead of a named colour.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("59, 59, 59")]
        public global::System.Drawing.Color ScopeGridColor
        {
            get { return ((global::System.Drawing.Color)(this["ScopeGridColor"])); }
            set { this["ScopeGridColor"] = value; }
        }

        /// <summary>
        /// The UserScope colours are a second set of keys with the same defaults as the Scope
        /// colours above. Writing one set leaves the other untouched, so each keeps its own value
        /// in the settings file.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Red")]
        public global::System.Drawing.Color UserScopeColorCh1
        {
            get { return ((global::System.Drawing.Color)(this["UserScopeColorCh1"])); }
            set { this["UserScopeColorCh1"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Blue")]
        public global::System.Drawing.Color UserScopeColorCh2
        {
            get { return ((global::System.Drawing.Color)(this["UserScopeColorCh2"])); }
            set { this["UserScopeColorCh2"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Green")]
        public global::System.Drawing.Color UserScopeColorCh3
        {
            get { return ((global::System.Drawing.Color)(this["UserScopeColorCh3"])); }
            set { this["UserScopeColorCh3"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Fuchsia")]
        public global::System.Drawing.Color UserScopeColorCh4
        {
            get { return ((global::System.Drawing.Color)(this["UserScopeColorCh4"])); }
            set { this["UserScopeColorCh4"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("GhostWhite")]
        public global::System.Drawing.Color UserScopeColorBackg
        {
            get { return ((global::System.Drawing.Color)(this["UserScopeColorBackg"])); }
            set { this["UserScopeColorBackg"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("59, 59, 59")]
        public global::System.Drawing.Color UserScopeColorGrid
        {
            get { return ((global::System.Drawing.Color)(this["UserScopeColorGrid"])); }
            set { this["UserScopeColorGrid"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("DarkCyan")]
        public global::System.Drawing.Color UserScopeColorCursor1
        {
            get { return ((global::System.Drawing.Color)(this["UserScopeColorCursor1"])); }
            set { this["UserScopeColorCursor1"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("DarkMagenta")]
        public global::System.Drawing.Color UserScopeColorCursor2
        {
            get { return ((global::System.Drawing.Color)(this["UserScopeColorCursor2"])); }
            set { this["UserScopeColorCursor2"] = value; }
        }

        /// <summary>
        /// Numbers are converted with the invariant culture, so a fractional value such as 50.5 is
        /// saved with a dot whatever the user's language.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("50")]
        public double WindowTop
        {
            get { return ((double)(this["WindowTop"])); }
            set { this["WindowTop"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("50")]
        public double WindowLeft
        {
            get { return ((double)(this["WindowLeft"])); }
            set { this["WindowLeft"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("768")]
        public double WindowHeight
        {
            get { return ((double)(this["WindowHeight"])); }
            set { this["WindowHeight"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1024")]
        public double WindowWidth
        {
            get { return ((double)(this["WindowWidth"])); }
            set { this["WindowWidth"] = value; }
        }

        /// <summary>
        /// WindowState is the WPF enum. Its converter maps the name Normal to WindowState.Normal,
        /// and a saved value is written back as its member name, such as Maximized.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Normal")]
        public global::System.Windows.WindowState WindowState
        {
            get { return ((global::System.Windows.WindowState)(this["WindowState"])); }
            set { this["WindowState"] = value; }
        }

        /// <summary>
        /// GridParaWidth is a plain double (default 320), unlike StatusHeight below, which is a
        /// GridLength. The getter casts to its own type, so the two keys cannot swap values.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("320")]
        public double GridParaWidth
        {
            get { return ((double)(this["GridParaWidth"])); }
            set { this["GridParaWidth"] = value; }
        }

        /// <summary>
        /// The text 150 becomes a GridLength of 150 pixels. A star or Auto length passed to the
        /// setter is kept as that kind of length.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("150")]
        public global::System.Windows.GridLength StatusHeight
        {
            get { return ((global::System.Windows.GridLength)(this["StatusHeight"])); }
            set { this["StatusHeight"] = value; }
        }
    }
}
