using System.Windows;
namespace FenviVo;


public partial class App : System.Windows.Application
{
}
