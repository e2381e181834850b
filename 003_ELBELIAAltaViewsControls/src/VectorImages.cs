using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ELBELIA.Alta.Views.VectorImages
{
    /// <summary>
    /// An icon drawn from path data and filled with the control's Foreground.
    /// </summary>
    public abstract class VectorImage : ContentControl
    {
        protected VectorImage(string pathData)
        {
            var path = new Path { Data = Geometry.Parse(pathData), Stretch = Stretch.Uniform };
            path.SetBinding(Shape.FillProperty, new Binding("Foreground") { Source = this });
            Content = path;
        }
    }

    /// <summary>A check mark.</summary>
    public class Success : VectorImage
    {
        public Success() : base("M2,13 L5,10 L9,14 L19,4 L22,7 L9,20 Z")
        {
            Foreground = Brushes.LimeGreen;
        }
    }

    /// <summary>An exclamation mark in a triangle.</summary>
    public class Warning : VectorImage
    {
        public Warning() : base("M12,1 L23,22 L1,22 Z M11,8 L11,15 L13,15 L13,8 Z M11,17 L11,19 L13,19 L13,17 Z")
        {
        }
    }

    /// <summary>A cross.</summary>
    public class Failure : VectorImage
    {
        public Failure() : base("M4,1 L12,9 L20,1 L23,4 L15,12 L23,20 L20,23 L12,15 L4,23 L1,20 L9,12 L1,4 Z")
        {
            Foreground = Brushes.Red;
        }
    }
}
