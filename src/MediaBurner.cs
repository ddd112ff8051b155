using FoxSDK;
using TORLATIX.Core.UI.MessageDialogs;
using System.IO;
using System.Windows.Forms;

namespace TORLATIX.ValvaRia.MediaDistribution
{
    public class MediaBurner : Burner
    {
        public MediaBurner() : this ("#") { }
        public MediaBurner(string device)
        {
            ClearAll();
            Language = "Default";

            Initialize("YOUR-FOXSDK-LICENSE-KEY");
            BurnDevice = device;
            // Bei jedem Aufruf einer Methode der Klasse Burner sollte
            // die Methode HasError() aufgerufen werden, denn nur so kann das Fehlerobjekt
            // von Fax authoring active initialisiert werden.
            HasError();

            // wenn true, wird das aktuelle Medium vor dem Brennen gelöscht
            Options.AutoErase = false;
            // wenn true, wird eine bootfähige CD erstellt
            Options.Bootable = false;
            // wenn true, wird eingelegtes Medium nicht mit Daten beschrieben
            Options.TestBurn = false;
            // wenn true, Optimieren des CD-Schreibvorganges
            Options.PerformOPC = false;
            // wenn true, wird Joliet-Dateisystem auf CD gebrannt
            Options.Joliet = true;
            // wenn true, wird RockRidge-Dateisystem aktiviert
            Options.RockRidge = false;
            // wenn true, wird CD automatisch ausgeworfen (ACHTUNG: nicht bei allen
            // Brennermodellen verfügbar)
            Options.EjectAfterBurn = true;
            // Puffergröße
            Options.CacheSize = 2097152;
            // wenn true, wird CD "geschlossen", false => Multisession-CD
            Options.FinalizeDisk = true;

            // Dateisystemoptionen
            // 31 Zeichen lange CD-ROM-Dateinamen zulassen
            ISOExOptions.AllowLongISO9660Names = true;
            // 64 Zeichen lange Joliet-Dateinamen zulassen
            ISOExOptions.AllowLongJolietNames = true;
            // Kleinbuchstaben in Namen zulassen
            ISOExOptions.AllowLowercaseNames = true;
            // unbegrenzte Anzahl von Verzeichnissen zulassen
            ISOExOptions.AllowManyDirectories = true;
        }

        public void BurnDisk(string folder, string disk = "DISK1", string[] files = null)
        {
            // If no data project can be created, nothing is added or burned and no dialog is shown
            // here.
            if (CreateProject(ProjectType.Data))
            {
                // DiskNamen festlegen
                Options.VolumeLabel = disk;
                // Ordner in CD-ROM einbinden
                AddDir(folder, "\\", "*");
                if (HasError())
                    return;
                // A null files array only burns the folder.
                foreach(string f in files ?? new string[0])
                {
                    // Extra files go to the disc root under their own file name, next to the
                    // folder contents.
                    AddFile(f, "\\", Path.GetFileName(f));
                    if (HasError())
                        return;
                }
                // dieser Aufruf kopiert Dateien in den Cache-Speicher und
                // bereitet den Brennvorgang im Quick-= und Enhanced-Modus vor
                Prepare();
                // The error has already been shown in the dialog, so the method just returns and
                // Burn is never started on a failed Prepare.
                if (HasError())
                    return;
                // Daten auf CD brennen
                Burn();
                if (HasError())
                    return;
            }

        }
        

        public void Abort()
        {
            // Exceptions from aborting are swallowed, so cancelling never throws to the caller.
            try
            {
                base.Abort();
                SetImageFilePath("");
            }
            catch
            {

            }
        }

        /// <summary>
        /// Reads the library's last error code and shows its text in a modal dialog, so callers
        /// only need to check the result. It returns true for any code other than NoFoxError.
        /// </summary>
        public bool HasError()
        {
            ErrorCode ec = GetLastError();
            if (ec != ErrorCode.NoFoxError)
            {
                VXMessageBox.Show(
                        GetText(
                            (int)ec
                        ),
                        "Burner Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Hand
                    );
                return true;
            }
            return false;
        }
    }
}
