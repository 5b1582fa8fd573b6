using System;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;
using System.Windows.Forms;

namespace TELVOVIO.OpenCloudPrint.PrintClient.Common
{
    public static class LanguageHelper
    {
        /// <summary>
        /// Applies the form's resources (texts and layout) of the language setting ("lang") to the
        /// form and its controls; a language without resources of its own falls back to the
        /// form's neutral resources.
        /// </summary>
        public static void SetLang(Form form, Type formType)
        {
            var lang = ConfigurationManager.AppSettings[CommonFileds.Language];
            if (string.IsNullOrEmpty(lang))
            {
                return;
            }
            var culture = new CultureInfo(lang);
            var resources = new ComponentResourceManager(formType);
            resources.ApplyResources(form, "$this", culture);
            Apply(form.Controls, resources, culture);
        }

        private static void Apply(Control.ControlCollection controls, ComponentResourceManager resources, CultureInfo culture)
        {
            foreach (Control control in controls)
            {
                resources.ApplyResources(control, control.Name, culture);
                Apply(control.Controls, resources, culture);
            }
        }
    }
}
