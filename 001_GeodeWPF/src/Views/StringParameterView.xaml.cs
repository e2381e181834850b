using System.Windows;
using System.Windows.Controls;
using Geode.Core.ViewModel;

namespace Geode.WPF.Views
{
	public partial class StringParameterView
	{
		public StringParameterView()
		{
			InitializeComponent();
		}

		/// <summary>
		/// A password box cannot be bound, so it is given the value when shown and hands back each change.
		/// </summary>
		private void OnPasswordLoaded(object sender, RoutedEventArgs e)
		{
			var box = (PasswordBox)sender;
			box.Password = ((StringParameterViewModel)box.DataContext).StringParameter.Value ?? string.Empty;
		}

		private void OnPasswordChanged(object sender, RoutedEventArgs e)
		{
			var box = (PasswordBox)sender;
			((StringParameterViewModel)box.DataContext).StringParameter.Value = box.Password;
		}
	}
}
