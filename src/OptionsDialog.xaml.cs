/*
 * Edits the shared Options row limit: the button stores a parsed positive whole number and closes
 * with a true result, or shows an error and keeps the dialog open.
 */
using System;
using System.Windows;

namespace TabsStudioSingleRow {
	/// <summary>
	/// Interaction logic for OptionsDialog.xaml
	/// </summary>
	public partial class OptionsDialog
	{
		private Options options;

		public OptionsDialog(Options options_)
		{
			options = options_;
			InitializeComponent();
			textBox1.Text = options.maxRows.ToString();
		}

        private void button1_Click(object sender, RoutedEventArgs e)
        {
			UInt32 r;
			if (UInt32.TryParse(textBox1.Text, out r) && r > 0) {
				options.maxRows = r;
				DialogResult = true;
			}
			else {
				MessageBox.Show("Invalid rows value.");
			}
		}
	}
}
