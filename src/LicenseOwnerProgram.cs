/*
 * Starts the Windows Forms app with visual styles on an STA thread and shows LicenseOwnerForm.
 */
using System;
using System.Windows.Forms;
public static class LicenseOwnerProgram { [STAThread] public static void Main() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new LicenseOwnerForm()); } }
