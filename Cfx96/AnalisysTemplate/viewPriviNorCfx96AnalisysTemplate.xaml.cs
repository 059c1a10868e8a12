/*
 * Code-behind for the template editor view, which only loads its XAML markup.
 */
namespace Cfx96.AnalisysTemplate
{
    public partial class viewPriviNorCfx96AnalisysTemplate
    {
        public viewPriviNorCfx96AnalisysTemplate()
        {
            InitializeComponent();
        }
    }
}
