using Caliburn.Micro;
using System;
using System.Diagnostics;
using System.Reflection;

namespace CyveTix
{
    /// <summary>
    /// Derives from Screen, so DisplayName becomes the title shown for this screen.
    /// </summary>
    class AboutViewModel : Screen
    {
        public AboutViewModel()
        {
            DisplayName = "About CyveTix";
            var entryAssembly = Assembly.GetEntryAssembly();
            Version = entryAssembly.GetName().Version.ToString();
            // Writes the backing field directly, so unlike the other values no change notification
            // is raised for the name.
            assemblyName = entryAssembly.GetName().Name;
            // FileVersion gets the same string as Version; no file-version attribute is read.
            FileVersion = Version;
            var copyrightInfo = entryAssembly.GetCustomAttribute<AssemblyCopyrightAttribute>();
            Copyright = copyrightInfo.Copyright + ", All Rights Reserved";
            var descInfo = entryAssembly.GetCustomAttribute<AssemblyDescriptionAttribute>();
            Description = descInfo.Description;
            var companyInfo = entryAssembly.GetCustomAttribute<AssemblyCompanyAttribute>();
            Company = companyInfo.Company;
            HyperlinkText = "www.vendor.example";
            Hyperlink = "http://www.vendor.example";
        }

        public string AssemblyName
        {
            get
            {
                return assemblyName;
            }
            set
            {
                if (assemblyName != value)
                {
                    assemblyName = value;
                    NotifyOfPropertyChange(() => AssemblyName);
                }
            }
        }

        public string Description
        {
            get
            {
                return assemblyDescription;
            }
            set
            {
                if (assemblyDescription != value)
                {
                    assemblyDescription = value;
                    NotifyOfPropertyChange(() => Description);
                }
            }
        }

        public string Version
        {
            get
            {
                return assemblyVersion;
            }
            set
            {
                if (assemblyVersion != value)
                {
                    assemblyVersion = value;
                    NotifyOfPropertyChange(() => Version);
                }
            }
        }

        public string FileVersion
        {
            get
            {
                return assemblyFileVersion;
            }
            set
            {
                if (assemblyFileVersion != value)
                {
                    assemblyFileVersion = value;
                    NotifyOfPropertyChange(() => FileVersion);
                }
            }
        }

        public string Company
        {
            get
            {
                return assemblyCompany;
            }
            set
            {
                if (assemblyCompany != value)
                {
                    assemblyCompany = value;
                    NotifyOfPropertyChange(() => Company);
                }
            }
        }

        public string Copyright
        {
            get
            {
                return assemblyCopyright;
            }
            set
            {
                if (assemblyCopyright != value)
                {
                    assemblyCopyright = value;
                    NotifyOfPropertyChange(() => Copyright);
                }
            }
        }

        /// <summary>
        /// Unlike the other setters, this one raises the notification even when the value is
        /// unchanged.
        /// </summary>
        public string HyperlinkText
        {
            get
            {
                return hyperlinkText;
            }
            set
            {
                hyperlinkText = value;
                NotifyOfPropertyChange(() => HyperlinkText);
            }
        }

        /// <summary>
        /// Plain auto-property with no notification, so a bound view does not see later changes.
        /// NavigateToHomePage still reads the current value.
        /// </summary>
        public string Hyperlink { get; set; }

        /// <summary>
        /// The constructor never sets this, so it stays null until it is assigned.
        /// </summary>
        public string AdditionalNotes
        {
            get
            {
                return assemblyAdditionalNotes;
            }
            set
            {
                if (assemblyAdditionalNotes != value)
                {
                    assemblyAdditionalNotes = value;
                    NotifyOfPropertyChange(() => AdditionalNotes);
                }
            }
        }

        /// <summary>
        /// If Hyperlink is null or empty, the start info has no file name and Process.Start throws.
        /// </summary>
        public void NavigateToHomePage()
        {
            // Only the shell opens a URL in the default handler, and on .NET ProcessStartInfo does
            // not use it by default.
            Process.Start(new ProcessStartInfo(Hyperlink) { UseShellExecute = true });
        }

        // - data members
        private string assemblyName;
        private string assemblyDescription;
        private string assemblyVersion;
        private string assemblyFileVersion;
        private string assemblyCopyright;
        private string hyperlinkText;
        private string assemblyAdditionalNotes;
        private string assemblyCompany;
    }
}
