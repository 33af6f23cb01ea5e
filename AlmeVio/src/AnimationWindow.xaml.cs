using System.Windows;

namespace AlmeVio
{
    /// <summary>
    /// Interaction logic for AnimationWindow.xaml: the progress window shown while the viewers are fetched.
    /// </summary>
    public partial class AnimationWindow : Window
    {
        public AnimationWindow()
        {
            InitializeComponent();
        }
    }
}
