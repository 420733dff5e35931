#pragma warning disable CS1591

namespace JALVOTRO.Blinker.PC {
    
    
    /// <summary>
    /// MainWindow
    /// </summary>
    public partial class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector {
        
        #line 38 "..\..\..\MainWindow.xaml"
        internal System.Windows.Controls.Primitives.ToggleButton HelpToggle;
        #line default
        #line hidden
        
        
        #line 274 "..\..\..\MainWindow.xaml"
        internal OxyPlot.Wpf.PlotView GraphPlotView;
        #line default
        #line hidden
        
        
        #line 308 "..\..\..\MainWindow.xaml"
        internal System.Windows.Controls.Primitives.ToggleButton ScoreHelpToggle;
        #line default
        #line hidden
        
        
        #line 340 "..\..\..\MainWindow.xaml"
        internal System.Windows.Controls.Primitives.ToggleButton SqmHelpToggle;
        #line default
        #line hidden
        
        
        #line 377 "..\..\..\MainWindow.xaml"
        internal System.Windows.Controls.ItemsControl ImageItemsControl;
        #line default
        #line hidden
        
        
        #line 527 "..\..\..\MainWindow.xaml"
        internal System.Windows.Controls.Border DropOverlay;
        #line default
        #line hidden
        
        
        #line 539 "..\..\..\MainWindow.xaml"
        internal System.Windows.Media.RotateTransform SpinnerRotation;
        #line default
        #line hidden
        
        private bool _contentLoaded;

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "9.0.13.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/JALVOTRO SubInspector;component/mainwindow.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\MainWindow.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
    }
}

#pragma warning restore CS1591
