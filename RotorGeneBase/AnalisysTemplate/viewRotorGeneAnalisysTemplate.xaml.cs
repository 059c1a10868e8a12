/*
 * The view that vmRotorGeneAnalisysTemplate shows; its constructor loads the view's XAML-defined
 * content.
 */
namespace RotorGeneBase.AnalisysTemplate
{
    public partial class viewRotorGeneAnalisysTemplate
    {
        public viewRotorGeneAnalisysTemplate()
        {
            InitializeComponent();
        }
    }
}
