/*
 * Holds a fixed, static set of credits entries for a bound view. Each entry's name and url are set
 * once at construction. Licence name and text are the same constants for every entry. Only
 * ShowLicense changes, and it raises PropertyChanged so the view can expand or collapse the
 * licence text.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace VelreTro.UI.ViewModel;

/// <summary>
/// A package the launcher ships with, as the About panel's credits list shows it: its name, a
/// button to its project page and its licence, whose text ShowLicense shows or hides.
/// </summary>
public class CreditsEntry : INotifyPropertyChanged
{
    /// <summary>
    /// Every entry returns this one constant through LicenseText, so the text exists once rather
    /// than per instance; paragraphs are split by blank lines ("\n\n") for display.
    /// </summary>
    private const string MitLicenseText =
        "Permission is hereby granted, free of charge, to any person obtaining a copy of this software and associated " +
        "documentation files (the \"Software\"), to deal in the Software without restriction, including without limitation " +
        "the rights to use, copy, modify, merge, publish, distribute, sublicense, and/or sell copies of the Software, and to " +
        "permit persons to whom the Software is furnished to do so, subject to the following conditions:\n\n" +
        "The above copyright notice and this permission notice shall be included in all copies or substantial portions of " +
        "the Software.\n\n" +
        "THE SOFTWARE IS PROVIDED \"AS IS\", WITHOUT WARRANTY OF ANY KIND, EXPRESS OR IMPLIED, INCLUDING BUT NOT LIMITED TO " +
        "THE WARRANTIES OF MERCHANTABILITY, FITNESS FOR A PARTICULAR PURPOSE AND NONINFRINGEMENT. IN NO EVENT SHALL THE " +
        "AUTHORS OR COPYRIGHT HOLDERS BE LIABLE FOR ANY CLAIM, DAMAGES OR OTHER LIABILITY, WHETHER IN AN ACTION OF CONTRACT, " +
        "TORT OR OTHERWISE, ARISING FROM, OUT OF OR IN CONNECTION WITH THE SOFTWARE OR THE USE OR OTHER DEALINGS IN THE " +
        "SOFTWARE.";

    /// <summary>
    /// The packages in the launcher's output, all under the MIT licence.
    /// </summary>
    public static IReadOnlyList<CreditsEntry> All { get; } = new[]
    {
        new CreditsEntry("Newtonsoft.Json", "https://www.newtonsoft.com/json"),
        new CreditsEntry("Microsoft.Identity.Client", "https://go.microsoft.com/fwlink/?linkid=844761"),
        new CreditsEntry("System.IdentityModel.Tokens.Jwt", "https://github.com/AzureAD/azure-activedirectory-identitymodel-extensions-for-dotnet"),
        new CreditsEntry("BouncyCastle.Cryptography", "https://www.bouncycastle.org/stable/nuget/csharp/website"),
        new CreditsEntry("DeviceId", "https://github.com/MatthewKing/DeviceId"),
        new CreditsEntry("CommandLineParser", "https://github.com/commandlineparser/commandline"),
        new CreditsEntry("Meziantou.Framework.Win32.CredentialManager", "https://github.com/meziantou/Meziantou.Framework"),
        new CreditsEntry("Material.Icons", "https://github.com/SKProCH/Material.Icons/"),
        new CreditsEntry("H.NotifyIcon.Wpf", "https://github.com/HavenDV/H.NotifyIcon"),
    };

    /// <summary>
    /// Neither argument is checked, so a null name or url is stored and shown as given.
    /// </summary>
    public CreditsEntry(string name, string url)
    {
        Name = name;
        Url = url;
    }

    public string Name { get; }
    public string Url { get; }
    /// <summary>
    /// Constant for every entry whatever package is passed in, matching the single shared text in
    /// LicenseText.
    /// </summary>
    public string License => "MIT License";
    public string LicenseText => MitLicenseText;

    /// <summary>
    /// Starts false, so every licence begins hidden until the user toggles it.
    /// </summary>
    private bool _showLicense;
    public bool ShowLicense
    {
        get => _showLicense;
        set
        {
            // Assigning the current value raises no event, which avoids redundant binding updates
            // when a toggle repeats the same state.
            if (_showLicense != value)
            {
                _showLicense = value;
                // Skipped when nothing is subscribed; the name passed must match the property for
                // bindings to refresh.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowLicense)));
            }
        }
    }

    /// <summary>
    /// Only ShowLicense raises this, since the other properties never change after construction.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;
}
