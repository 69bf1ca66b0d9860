namespace ObveMex
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public class App : System.Windows.Application
   {
      /// <summary>
      /// Initializes the component.
      /// </summary>
      public void InitializeComponent()
      {
         this.StartupUri = new System.Uri("FrmUpdate.xaml", System.UriKind.Relative);
      }

      /// <summary>
      /// Application Entry Point.
      /// </summary>
      [System.STAThreadAttribute]
      [System.Diagnostics.DebuggerNonUserCodeAttribute()]
      [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
      public static void Main()
      {
          App app = new App();
          app.InitializeComponent();
          app.Run();
      }
   }
}
