/*
 * Builds a fixed-size About dialog from the assembly's metadata: the product name goes into the
 * title bar and the first label, the version into the second label, and an OK button closes it.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace Device_Controller
{
    /// <summary>
    /// Shows the program's name and version, taken from the assembly.
    /// </summary>
    public class AboutBox : Form
    {
        public AboutBox()
        {
            Assembly assembly = typeof(AboutBox).Assembly;
            // The assembly needs an AssemblyProductAttribute; without one, GetCustomAttribute
            // gives null and reading Product throws, so the dialog is never built.
            string product = ((AssemblyProductAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyProductAttribute))).Product;

            Label labelProduct = new Label();
            labelProduct.AutoSize = true;
            labelProduct.Location = new Point(20, 20);
            labelProduct.Text = product;

            Label labelVersion = new Label();
            labelVersion.AutoSize = true;
            labelVersion.Location = new Point(20, 50);
            labelVersion.Text = "Version " + assembly.GetName().Version.ToString();

            Button okButton = new Button();
            // Setting DialogResult on the button closes a dialog opened with ShowDialog, so no
            // Click handler is needed.
            okButton.DialogResult = DialogResult.OK;
            okButton.Location = new Point(200, 90);
            okButton.Text = "OK";

            this.Text = "About " + product;
            this.ClientSize = new Size(300, 130);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;
            // Pressing Enter also presses OK.
            this.AcceptButton = okButton;
            this.Controls.Add(labelProduct);
            this.Controls.Add(labelVersion);
            this.Controls.Add(okButton);
        }
    }
}
