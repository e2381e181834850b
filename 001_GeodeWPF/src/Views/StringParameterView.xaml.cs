namespace Geode.WPF.Views
{
	public partial class StringParameterView
	{
		/// <summary>
		/// Markup-only view; nothing beyond loading the component.
		/// </summary>
		public StringParameterView()
		{
			InitializeComponent();
		}
	}
}
