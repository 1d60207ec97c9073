// Stands in for AdonisUI's AdonisWindow, the window's base class: a plain Window.
using System.Windows;

namespace AdonisUI.Controls
{
    public class AdonisWindow : Window
    {
    }
}
