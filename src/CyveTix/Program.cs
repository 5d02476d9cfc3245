using System;

namespace CyveTix
{
    /// <summary>
    /// Starts CyveTix on the console and does the host's part for the About screen: it writes what
    /// the view binds, and with the argument "home" follows the hyperlink as a click on it would.
    /// </summary>
    class Program
    {
        // - interface methods
        static void Main(string[] args)
        {
            var about = new AboutViewModel();
            Console.WriteLine(about.DisplayName);
            Console.WriteLine("Assembly: " + about.AssemblyName);
            Console.WriteLine("Version: " + about.Version);
            Console.WriteLine("File version: " + about.FileVersion);
            Console.WriteLine("Company: " + about.Company);
            Console.WriteLine("Copyright: " + about.Copyright);
            Console.WriteLine("Description: " + about.Description);
            Console.WriteLine("Home page: " + about.HyperlinkText);
            if (about.AdditionalNotes != null)
            {
                Console.WriteLine("Notes: " + about.AdditionalNotes);
            }

            if (args.Length > 0 && args[0] == "home")
            {
                about.NavigateToHomePage();
            }
        }
    }
}
