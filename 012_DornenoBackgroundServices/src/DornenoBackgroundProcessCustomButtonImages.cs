/*
 * Moves custom button images from the common custombuttonfiles folder into the index site's
 * aspxsite\images folder, creating the target folder when needed and leaving any file whose target
 * name already exists where it is.
 */
using Dorneno.DornenoDoc;
using System;
using System.Diagnostics;
using System.IO;

namespace Dorneno.BackgroundServices
{
    /// <summary>
    /// With release 7.9 report explorer legacy was replaced with react dashboard manager.
    /// Custombuttons of ReportWizard are moving to DornenoIndex location, images are moving from the Common/custombuttonfiles/ folder
    /// to the aspxsite/images folder of the index site.
    /// </summary>
    class DornenoBackgroundProcessCustomButtonImages : DornenoBackgroundProcess
    {
        public DornenoBackgroundProcessCustomButtonImages() : base(false)
        {
            
        }

        public override void Work()
        {
            try
            {
                m_App = this.CreateDornenoApp(this.GetName());

                m_App.User.LoadUserData(this.User);

                this.StatusText = "PROCESS CUSTOM BUTTON IMAGES";

                string source = m_App.Config.CommonPath + @"\custombuttonfiles";
                string target = Path.Combine(m_App.Config.IndexAspPath, @"aspxsite\images");

                Console.WriteLine("Copying custom button files.");
                if (!DornenoFSO.DirectoryExists(target)) DornenoFSO.CreateDirectory(target);

                foreach (var fileName in DornenoFSO.GetFiles(source))
                {
                    // The target path is the lowercased source path with the lowercased source
                    // folder swapped for the target folder, so moved files get lowercase names;
                    // for example ...\custombuttonfiles\Save.PNG becomes
                    // ...\aspxsite\images\save.png.
                    string targetFileName = fileName
                        .ToLower()
                        .Replace(source.ToLower(), target.ToLower());
                    if (!DornenoFSO.FileExists(targetFileName))
                    {
                        Console.WriteLine(string.Format("Copying file: {0}", targetFileName));
                        DornenoFSO.MoveFile(fileName, targetFileName);
                    }
                }

                // Status and Done are set only when every file was handled without an exception; a
                // failure leaves them as they were.
                this.StatusText = "Done";
                this.StatusPercentage = 100;
                this.Done = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Copying custom button files failed.");
                Trace.WriteLine(ex);
            }
        }

        public override string GetName()
        {
            return "PROCESS_CUSTOMBUTTON_IMAGES";
        }
    }
}
