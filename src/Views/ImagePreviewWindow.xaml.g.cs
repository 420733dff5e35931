#pragma warning disable CS1591

namespace JALVOTRO.Blinker.PC.Views {
    
    
    /// <summary>
    /// ImagePreviewWindow
    /// </summary>
    public partial class ImagePreviewWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector {
        
        #line 56 "..\..\..\..\Views\ImagePreviewWindow.xaml"
        internal System.Windows.Controls.TextBlock ZoomText;
        #line default
        #line hidden
        
        
        #line 59 "..\..\..\..\Views\ImagePreviewWindow.xaml"
        internal System.Windows.Controls.Slider StretchSlider;
        #line default
        #line hidden
        
        
        #line 66 "..\..\..\..\Views\ImagePreviewWindow.xaml"
        internal System.Windows.Controls.TextBlock StretchText;
        #line default
        #line hidden
        
        
        #line 79 "..\..\..\..\Views\ImagePreviewWindow.xaml"
        internal System.Windows.Controls.ScrollViewer ImageScroller;
        #line default
        #line hidden
        
        
        #line 82 "..\..\..\..\Views\ImagePreviewWindow.xaml"
        internal System.Windows.Controls.Grid ImageContainer;
        #line default
        #line hidden
        
        
        #line 83 "..\..\..\..\Views\ImagePreviewWindow.xaml"
        internal System.Windows.Controls.Image PreviewImage;
        #line default
        #line hidden
        
        
        #line 84 "..\..\..\..\Views\ImagePreviewWindow.xaml"
        internal System.Windows.Media.ScaleTransform ImageScale;
        #line default
        #line hidden
        
        
        #line 91 "..\..\..\..\Views\ImagePreviewWindow.xaml"
        internal System.Windows.Controls.TextBlock LoadingText;
        #line default
        #line hidden
        
        
        #line 108 "..\..\..\..\Views\ImagePreviewWindow.xaml"
        internal System.Windows.Controls.Border MeanBadge;
        #line default
        #line hidden
        
        
        #line 109 "..\..\..\..\Views\ImagePreviewWindow.xaml"
        internal System.Windows.Documents.Run MeanRun;
        #line default
        #line hidden
        
        
        #line 119 "..\..\..\..\Views\ImagePreviewWindow.xaml"
        internal System.Windows.Controls.Border HfrBadge;
        #line default
        #line hidden
        
        
        #line 120 "..\..\..\..\Views\ImagePreviewWindow.xaml"
        internal System.Windows.Documents.Run HfrLabelRun;
        #line default
        #line hidden
        
        
        #line 122 "..\..\..\..\Views\ImagePreviewWindow.xaml"
        internal System.Windows.Documents.Run HfrRun;
        #line default
        #line hidden
        
        
        #line 133 "..\..\..\..\Views\ImagePreviewWindow.xaml"
        internal System.Windows.Controls.Border SqmBadge;
        #line default
        #line hidden
        
        
        #line 134 "..\..\..\..\Views\ImagePreviewWindow.xaml"
        internal System.Windows.Documents.Run SqmRun;
        #line default
        #line hidden
        
        
        #line 146 "..\..\..\..\Views\ImagePreviewWindow.xaml"
        internal System.Windows.Controls.Border CalcHfrBadge;
        #line default
        #line hidden
        
        
        #line 147 "..\..\..\..\Views\ImagePreviewWindow.xaml"
        internal System.Windows.Documents.Run CalcHfrRun;
        #line default
        #line hidden
        
        
        #line 157 "..\..\..\..\Views\ImagePreviewWindow.xaml"
        internal System.Windows.Controls.Border FwhmBadge;
        #line default
        #line hidden
        
        
        #line 158 "..\..\..\..\Views\ImagePreviewWindow.xaml"
        internal System.Windows.Documents.Run FwhmRun;
        #line default
        #line hidden
        
        
        #line 169 "..\..\..\..\Views\ImagePreviewWindow.xaml"
        internal System.Windows.Controls.Border StarsBadge;
        #line default
        #line hidden
        
        
        #line 170 "..\..\..\..\Views\ImagePreviewWindow.xaml"
        internal System.Windows.Documents.Run StarsRun;
        #line default
        #line hidden
        
        
        #line 181 "..\..\..\..\Views\ImagePreviewWindow.xaml"
        internal System.Windows.Controls.Border EccBadge;
        #line default
        #line hidden
        
        
        #line 182 "..\..\..\..\Views\ImagePreviewWindow.xaml"
        internal System.Windows.Documents.Run EccRun;
        #line default
        #line hidden
        
        
        #line 194 "..\..\..\..\Views\ImagePreviewWindow.xaml"
        internal System.Windows.Controls.Border DimBadge;
        #line default
        #line hidden
        
        
        #line 195 "..\..\..\..\Views\ImagePreviewWindow.xaml"
        internal System.Windows.Controls.TextBlock DimText;
        #line default
        #line hidden
        
        
        #line 207 "..\..\..\..\Views\ImagePreviewWindow.xaml"
        internal System.Windows.Controls.TextBlock SubIdText;
        #line default
        #line hidden
        
        
        #line 216 "..\..\..\..\Views\ImagePreviewWindow.xaml"
        internal System.Windows.Controls.TextBlock FileNameText;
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
            System.Uri resourceLocater = new System.Uri("/JALVOTRO SubInspector;component/views/imagepreviewwindow.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\..\Views\ImagePreviewWindow.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
    }
}

#pragma warning restore CS1591
