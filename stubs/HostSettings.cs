// Stand-in for the host's settings library (Bloomberg.Util): each registry setting is read from
// an environment variable of its own name, else its default.
using System;
using System.ComponentModel;

namespace Bloomberg.Util {
    public class RegistrySetting<T> {
        private readonly string _name;
        private readonly T _default;

        public RegistrySetting(string name, T default_value) {
            _name = name;
            _default = default_value;
        }

        public T Value {
            get {
                var s = Environment.GetEnvironmentVariable(_name);
                return string.IsNullOrEmpty(s) ? _default : (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(s);
            }
        }
    }

    public static class ApiRegistrySettings {
        public static readonly RegistrySetting<bool> IsDisabledForRestoreFilterData =
            new RegistrySetting<bool>(nameof(IsDisabledForRestoreFilterData), false);

        public static readonly RegistrySetting<int> EMRSBulkUploadThreshold =
            new RegistrySetting<int>(nameof(EMRSBulkUploadThreshold), 50000);
    }
}

namespace System.Windows.Utilities {
    /// <summary>
    /// The host redirects a plug-in's app settings to its own config file; here there is none to
    /// redirect to, and a plug-in keeps its own
    /// </summary>
    public static class AppSettingsWrapper {
        public static void RedirectConfigFile(string config_file) {
        }
    }
}
