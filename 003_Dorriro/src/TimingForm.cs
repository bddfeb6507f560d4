/*
 * WPF window that displays a caller-supplied timing string in a text box.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Dorriro
{
	public partial class TimingForm : Window
	{
		public String TimingString
		{
			get;
			set;
		}

		public TimingForm()
		{
			this.InitializeComponent();
		}

		void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// The value is copied here, so later changes to TimingString do not update the box.
			this.textBox1.Text = this.TimingString;
		}
	}
}
