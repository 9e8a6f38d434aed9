using System.Windows.Forms;
using Renredex.SignForElo.Client.DesktopSigner.ui;

namespace Renredex.SignForElo.Client.DesktopSigner.Service
{
    public class SigningToolContext : ApplicationContext
    {
        /// <summary>Jediný podpisový formulář, se kterým pracují kontrolery HTTP služby.</summary>
        public static SigningForm signingForm;

        public SigningToolContext()
        {
            signingForm = new SigningForm();
        }
    }
}
