// Replacement of the maker's QuabeNix framework: the product licence. No key is valid here, so
// the licence starts, and stays, in free mode; only a test's own call sets another mode.
namespace QuabeNix.License
{
    public enum LicenseMode
    {
        Free,
        Professional,
        Enterprise
    }

    public sealed class PropertyDefinition
    {
        internal PropertyDefinition(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class ProductLicense
    {
        private LicenseMode _mode = LicenseMode.Free;

        public static ProductLicense Current { get; } = new AAProductLicense();

        public PropertyChangedPublisher PropertyChanged { get; } = new PropertyChangedPublisher();

        /// <summary>
        /// For a test's own call; a change publishes the mode properties.
        /// </summary>
        public LicenseMode Mode
        {
            get => _mode;
            set
            {
                if (_mode == value)
                {
                    return;
                }
                var wasEnterprise = IsEnterpriseMode;
                _mode = value;
                PropertyChanged.Publish(this, nameof(IsFreeMode));
                if (wasEnterprise != IsEnterpriseMode)
                {
                    PropertyChanged.Publish(this, AAProductLicense.IsEnterpriseModeProperty.Name);
                }
            }
        }

        public bool IsFreeMode => Mode == LicenseMode.Free;

        public bool IsNotFreeMode => !IsFreeMode;

        public bool IsEnterpriseMode => Mode == LicenseMode.Enterprise;
    }

    public sealed class AAProductLicense : ProductLicense
    {
        public static PropertyDefinition IsEnterpriseModeProperty { get; } = new PropertyDefinition(nameof(IsEnterpriseMode));
    }
}
