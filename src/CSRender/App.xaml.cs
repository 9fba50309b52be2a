using System.Windows;

//名前空間
namespace CSRender
{
	//アプリケーションの起動 (StartupUri で MainWindow を開く)
	public partial class App : Application
	{
	}
}
