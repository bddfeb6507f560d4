/*
 * Partial form whose constructor does nothing beyond calling InitializeComponent.
 */
namespace Dorriro
{
	public partial class PublishOptionsForm
	{
		public PublishOptionsForm()
		{
			this.InitializeComponent();
		}
	}
}
