/*
 * Picks the template for a string parameter: a Password input scope gets PasswordBoxTemplate; any
 * other scope, or any other item, gets TextBoxTemplate.
 */
using System.Windows;
using System.Windows.Controls;
using Geode.Core.ViewModel;
using GARRINIX.Devices.Configurations;

namespace Geode.WPF.Views
{
	public class StringParameterViewTextBoxTemplateSelector : DataTemplateSelector
	{
		public DataTemplate TextBoxTemplate { get; set; }
		public DataTemplate PasswordBoxTemplate { get; set; }

		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			if(item is StringParameterViewModel viewModel)
				return viewModel.StringParameter.InputScope == InputScope.Password ? PasswordBoxTemplate : TextBoxTemplate;
			return TextBoxTemplate;
		}
	}
}
