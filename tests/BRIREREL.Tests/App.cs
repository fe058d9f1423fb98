using Microsoft.Extensions.Configuration;

namespace BRIREREL;

/// <summary>
/// The test side of the WPF App (which is not compiled here): only the static
/// Configuration that the services read. Tests point it at their own settings.
/// </summary>
public partial class App
{
    public static IConfiguration Configuration { get; set; } = new ConfigurationBuilder().Build();
}
