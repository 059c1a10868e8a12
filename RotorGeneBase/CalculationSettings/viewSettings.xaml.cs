/*
 * The view that the Rotor-Gene vmSettings shows; its constructor loads the view's XAML-defined
 * content.
 */
namespace RotorGeneBase.CalculationSettings
{
    public partial class viewSettings
    {
        public viewSettings()
        {
            InitializeComponent();
        }
    }
}
