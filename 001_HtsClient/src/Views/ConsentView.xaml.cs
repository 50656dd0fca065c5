/*
 * Code-behind for the consent screen; it only loads its XAML.
 */
using System.Windows.Controls;

namespace HtsClient.Views;

/// <summary>이용 동의 화면 (ConsentViewModel)</summary>
public partial class ConsentView : UserControl
{
    public ConsentView()
    {
        InitializeComponent();
    }
}
