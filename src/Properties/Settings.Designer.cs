namespace RALRITEC.Properties {
    
    /// <summary>
    ///   The user's settings, kept from run to run (Settings.settings).
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string IpAddress {
            get {
                return ((string)(this["IpAddress"]));
            }
            set {
                this["IpAddress"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3600")]
        public int GeneralMeasurementDuration {
            get {
                return ((int)(this["GeneralMeasurementDuration"]));
            }
            set {
                this["GeneralMeasurementDuration"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool DeviceErrorsEnable {
            get {
                return ((bool)(this["DeviceErrorsEnable"]));
            }
            set {
                this["DeviceErrorsEnable"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1000")]
        public float MinConcentration {
            get {
                return ((float)(this["MinConcentration"]));
            }
            set {
                this["MinConcentration"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5000000")]
        public float MaxConcentration {
            get {
                return ((float)(this["MaxConcentration"]));
            }
            set {
                this["MaxConcentration"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string OfficialReportDirectory {
            get {
                return ((string)(this["OfficialReportDirectory"]));
            }
            set {
                this["OfficialReportDirectory"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string GeneralMeasurementsDirectory {
            get {
                return ((string)(this["GeneralMeasurementsDirectory"]));
            }
            set {
                this["GeneralMeasurementsDirectory"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string CompanyName {
            get {
                return ((string)(this["CompanyName"]));
            }
            set {
                this["CompanyName"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string CompanyAddress {
            get {
                return ((string)(this["CompanyAddress"]));
            }
            set {
                this["CompanyAddress"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string CompanyAddress2 {
            get {
                return ((string)(this["CompanyAddress2"]));
            }
            set {
                this["CompanyAddress2"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string CompanyContact {
            get {
                return ((string)(this["CompanyContact"]));
            }
            set {
                this["CompanyContact"] = value;
            }
        }
    }
}
