/*
 * Drives GDI+ drawing through reflection. The constructor takes a Graphics object, finds the
 * assembly that defines its type, and caches the types, methods and properties it needs from that
 * assembly. Most wrappers then pass their arguments to one cached member, so callers can hold
 * fonts, brushes, points, rectangles and matrices as plain objects. Objects from the Create
 * methods are meant to go back into the drawing wrappers, because the cached members expect types
 * from the same assembly. Exceptions raised inside an invoked member arrive wrapped in
 * TargetInvocationException.
 */
using System;
using System.Windows.Media;
using System.Reflection;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace ReflectedDrawing
{
    internal class GraphicsBridge
    {
        /// <summary>
        /// Holds the graphics object given to the constructor; the wrappers below act on the
        /// graphics argument they receive, not on this field.
        /// </summary>
        internal object Target;
        /// <summary>
        /// Every type name below is resolved in this assembly, so created objects and cached
        /// members share one set of types.
        /// </summary>
        internal Assembly DrawingAssembly;
        /// <summary>
        /// Types resolved by full name in DrawingAssembly, used mainly as parameter signatures for
        /// the overload lookups in the constructor.
        /// </summary>
        Type penType, graphicsUnitType, graphicsType, matrixType, fontType, sizeFType, imageType, solidBrushType, colorType, brushType, rectangleFType, pointFType, rectangleType, stringFormatType, metafileType, metafileFrameUnitType;
        Type fillModeType;
        MethodInfo fillRectangleMethod;
        MethodInfo measureStringMethod;
        MethodInfo drawStringMethod;
        MethodInfo matrixDisposeMethod;
        MethodInfo drawImageRectMethod;
        MethodInfo rotateAtMethod;
        MethodInfo fromArgbMethod;
        MethodInfo drawImageUnitMethod;
        MethodInfo drawStringFormatMethod;
        MethodInfo fillPolygonMethod;
        MethodInfo drawEllipseMethod;
        MethodInfo disposeMethod;
        MethodInfo releaseHdcMethod;
        MethodInfo getHdcMethod;
        MethodInfo fromImageMethod;
        MethodInfo fromHwndMethod;
        /// <summary>
        /// Property accessors, read and written through reflection with an empty or null index
        /// list.
        /// </summary>
        PropertyInfo transformProperty, alignmentProperty, smoothingModeProperty, interpolationModeProperty, widthProperty, heightProperty, boldProperty, pixelOffsetModeProperty;
        /// <summary>
        /// GetType and GetMethod return null for a name they cannot find, so a missing type fails
        /// here at the first lookup that uses it, while a missing member fails only when its
        /// wrapper is called.
        /// </summary>
        internal GraphicsBridge(object graphics)
        {
            Target = graphics; graphicsType = graphics.GetType();
            DrawingAssembly = Assembly.GetAssembly(graphicsType);
            graphicsUnitType = DrawingAssembly.GetType("System.Drawing.GraphicsUnit");
            fontType = DrawingAssembly.GetType("System.Drawing.Font");
            brushType = DrawingAssembly.GetType("System.Drawing.Brush");
            colorType = DrawingAssembly.GetType("System.Drawing.Color");
            penType = DrawingAssembly.GetType("System.Drawing.Pen");
            solidBrushType = DrawingAssembly.GetType("System.Drawing.SolidBrush");
            rectangleType = DrawingAssembly.GetType("System.Drawing.Rectangle");
            rectangleFType = DrawingAssembly.GetType("System.Drawing.RectangleF");
            pointFType = DrawingAssembly.GetType("System.Drawing.PointF");
            sizeFType = DrawingAssembly.GetType("System.Drawing.SizeF");
            imageType = DrawingAssembly.GetType("System.Drawing.Image");
            stringFormatType = DrawingAssembly.GetType("System.Drawing.StringFormat");
            metafileType = DrawingAssembly.GetType("System.Drawing.Imaging.Metafile");
            matrixType = DrawingAssembly.GetType("System.Drawing.Drawing2D.Matrix");
            metafileFrameUnitType = DrawingAssembly.GetType("System.Drawing.Imaging.MetafileFrameUnit");
            fillModeType = DrawingAssembly.GetType("System.Drawing.Drawing2D.FillMode");
            // Picks the four-int FromArgb overload, in alpha, red, green, blue order, which
            // CreateSolidBrush calls statically.
            fromArgbMethod = colorType.GetMethod("FromArgb", new Type[] { typeof(int), typeof(int), typeof(int), typeof(int) });
            fillRectangleMethod = graphicsType.GetMethod("FillRectangle", new Type[] { brushType, rectangleFType });
            // The two DrawString overloads differ only by the trailing StringFormat, so each
            // lookup lists its full parameter set.
            drawStringFormatMethod = graphicsType.GetMethod("DrawString", new Type[] { typeof(string), fontType, brushType, pointFType, stringFormatType });
            drawStringMethod = graphicsType.GetMethod("DrawString", new Type[] { typeof(string), fontType, brushType, pointFType });
            disposeMethod = graphicsType.GetMethod("Dispose");
            releaseHdcMethod = graphicsType.GetMethod("ReleaseHdc", new Type[] { });
            getHdcMethod = graphicsType.GetMethod("GetHdc");
            fromImageMethod = graphicsType.GetMethod("FromImage", new Type[] { imageType });
            fromHwndMethod = graphicsType.GetMethod("FromHwndInternal", new Type[] { typeof(IntPtr) });
            rotateAtMethod = matrixType.GetMethod("RotateAt", new Type[] { typeof(float), pointFType });
            matrixDisposeMethod = matrixType.GetMethod("Dispose");
            transformProperty = graphicsType.GetProperty("Transform");
            drawImageUnitMethod = graphicsType.GetMethod("DrawImage", new Type[] { imageType, rectangleFType, rectangleFType, graphicsUnitType });
            drawImageRectMethod = graphicsType.GetMethod("DrawImage", new Type[] { imageType, rectangleType });
            measureStringMethod = graphicsType.GetMethod("MeasureString", new Type[] { typeof(string), fontType });
            alignmentProperty = stringFormatType.GetProperty("Alignment");
            widthProperty = sizeFType.GetProperty("Width");
            heightProperty = sizeFType.GetProperty("Height");
            smoothingModeProperty = graphicsType.GetProperty("SmoothingMode");
            interpolationModeProperty = graphicsType.GetProperty("InterpolationMode");
            boldProperty = fontType.GetProperty("Bold");
            pixelOffsetModeProperty = graphicsType.GetProperty("PixelOffsetMode");
            drawEllipseMethod = graphicsType.GetMethod("DrawEllipse", new Type[] { penType, rectangleFType });
            fillPolygonMethod = graphicsType.GetMethod("FillPolygon", new Type[] { brushType, pointFType, fillModeType });
        }
        /// <summary>
        /// Returns a boxed SizeF in the graphics' page units; read it with GetWidth and GetHeight.
        /// </summary>
        internal object MeasureText(object graphics, string text, object font)
        { return measureStringMethod.Invoke(graphics, new object[] { text, font }); }
        internal float GetWidth(object size)
        { return (float)widthProperty.GetValue(size, new object[] { }); }
        internal float GetHeight(object size)
        { return (float)heightProperty.GetValue(size, new object[] { }); }
        /// <summary>
        /// Builds an Arial font through the (string, float) constructor; ExactBinding requires the
        /// argument types to match that signature exactly.
        /// </summary>
        internal object CreateFont(float size)
        { return DrawingAssembly.CreateInstance("System.Drawing.Font", false, BindingFlags.ExactBinding, null, new object[] { "Arial", size }, null, null); }
        internal object CreateBoldFont(float size)
        {
            // The FontStyle type comes from a default-created FontStyle value, and "Bold" is
            // parsed against it without regard to case.
            object style = Enum.Parse(DrawingAssembly.CreateInstance("System.Drawing.FontStyle").GetType(), "Bold", true);
            return DrawingAssembly.CreateInstance("System.Drawing.Font", false, BindingFlags.ExactBinding, null, new object[] { "Arial", size, style }, null, null);
        }
        /// <summary>
        /// The int is passed unchanged to the SmoothingMode setter.
        /// </summary>
        internal void SetSmoothingMode(object graphics, int mode)
        { smoothingModeProperty.SetValue(graphics, mode, new object[] { }); }
        internal void SetInterpolationMode(object graphics, int mode)
        { interpolationModeProperty.SetValue(graphics, mode, new object[] { }); }
        internal void DrawFormattedString(object graphics, string text, object font, object brush, object point, object format)
        { drawStringFormatMethod.Invoke(graphics, new object[] { text, font, brush, point, format }); }
        internal void DrawString(object graphics, string text, object font, object brush, object point)
        { drawStringMethod.Invoke(graphics, new object[] { text, font, brush, point }); }
        internal void SetAlignmentCenter(object format)
        { alignmentProperty.SetValue(format, StringAlignment.Center, new object[] { }); }
        internal object CreateStringFormat()
        { return DrawingAssembly.CreateInstance("System.Drawing.StringFormat"); }
        /// <summary>
        /// Draws the srcRect part of image scaled into destRect, with srcRect read in pixels.
        /// </summary>
        internal void DrawImageWithUnit(object graphics, object image, object destRect, object srcRect)
        { drawImageUnitMethod.Invoke(graphics, new object[] { image, destRect, srcRect, System.Drawing.GraphicsUnit.Pixel }); }
        internal void DrawImageRect(object graphics, object image, object rect)
        { drawImageRectMethod.Invoke(graphics, new object[] { image, rect }); }
        /// <summary>
        /// Matrix use runs CreateMatrix, RotateMatrixAt, SetTransform and then DisposeMatrix, which
        /// frees the matrix's native resources.
        /// </summary>
        internal void SetTransform(object graphics, object matrix)
        { transformProperty.SetValue(graphics, matrix, new object[] { }); }
        internal void DisposeMatrix(object matrix)
        { matrixDisposeMethod.Invoke(matrix, new object[] { }); }
        /// <summary>
        /// Rotates by angle degrees about point, a PointF such as one from CreatePointF.
        /// </summary>
        internal void RotateMatrixAt(object matrix, float angle, object point)
        { rotateAtMethod.Invoke(matrix, new object[] { angle, point }); }
        internal object CreateMatrix()
        { return DrawingAssembly.CreateInstance("System.Drawing.Drawing2D.Matrix"); }
        /// <summary>
        /// Records into a new MemoryStream with a frame of width by height pixels at x, y; for
        /// example (0, 0, 200, 100) gives a 200 by 100 pixel frame. A graphics from GetHwndGraphics
        /// supplies the reference device context.
        /// </summary>
        internal object CreateMetafile(int x, int y, int width, int height)
        {
            System.Drawing.Rectangle bounds = new Rectangle(x, y, width, height);
            object referenceGraphics = GetHwndGraphics();
            // The device context stays held until ReleaseHdc below, also when the constructor
            // throws. No drawing through referenceGraphics may happen in between.
            IntPtr hdc = (IntPtr)getHdcMethod.Invoke(referenceGraphics, new object[] { });
            try
            {
                // The (Stream, IntPtr, Rectangle, MetafileFrameUnit) constructor, with the frame
                // in pixels.
                return metafileType.GetConstructor(new Type[] { typeof(System.IO.Stream), typeof(IntPtr), rectangleType, metafileFrameUnitType }).Invoke(new object[] { new System.IO.MemoryStream(), hdc, bounds, MetafileFrameUnit.Pixel });
            }
            finally
            {
                // ReleaseHdc runs before Dispose so the device context goes back to the graphics
                // that handed it out before that graphics is destroyed; both run whether or not
                // the constructor succeeded.
                releaseHdcMethod.Invoke(referenceGraphics, new object[] { }); disposeMethod.Invoke(referenceGraphics, new object[] { });
            }
        }
        /// <summary>
        /// Calls the first constructor reflection lists, so x and y must fit its parameters.
        /// </summary>
        internal object CreatePointF(float x, float y)
        { return pointFType.GetConstructors()[0].Invoke(new object[] { x, y }); }
        internal object CreateRectangleF(float x, float y, float width, float height)
        { return DrawingAssembly.CreateInstance("System.Drawing.RectangleF", false, BindingFlags.ExactBinding, null, new object[] { x, y, width, height }, null, null); }
        /// <summary>
        /// color must be a Color from DrawingAssembly, and width must be a float, since the binding
        /// is exact.
        /// </summary>
        internal object CreatePen(object color, float width)
        { return DrawingAssembly.CreateInstance("System.Drawing.Pen", false, BindingFlags.ExactBinding, null, new object[] { color, width }, null, null); }
        internal void FillRectangle(object graphics, object brush, object rect)
        { fillRectangleMethod.Invoke(graphics, new object[] { brush, rect }); }
        internal void DrawEllipse(object graphics, object pen, object rect)
        { drawEllipseMethod.Invoke(graphics, new object[] { pen, rect }); }
        internal void DoNothing(object graphics)
        { }
        internal void DisposeGraphics(object graphics)
        { disposeMethod.Invoke(graphics, new object[] { }); }
        /// <summary>
        /// FromImage is static, so it is invoked with a null target; the caller owns the returned
        /// graphics and frees it with DisposeGraphics.
        /// </summary>
        internal object GetImageGraphics(object image)
        { return fromImageMethod.Invoke(null, new object[] { image }); }
        internal object CreateSolidBrush(System.Windows.Media.Color color)
        {
            // Converts a WPF color to a drawing color channel by channel, keeping alpha.
            object drawingColor = fromArgbMethod.Invoke(null, new object[] { color.A, color.R, color.G, color.B });
            // Passes the color to the first SolidBrush constructor reflection lists.
            return solidBrushType.GetConstructors()[0].Invoke(new object[] { drawingColor });
        }
        /// <summary>
        /// Invoked statically with a zero window handle; the caller disposes the result, as
        /// CreateMetafile does.
        /// </summary>
        internal object GetHwndGraphics()
        { return fromHwndMethod.Invoke(null, new object[] { IntPtr.Zero }); }
        /// <summary>
        /// The null index argument marks PixelOffsetMode as a non-indexed property.
        /// </summary>
        internal void SetPixelOffsetMode(object graphics)
        { pixelOffsetModeProperty.SetValue(graphics, PixelOffsetMode.None, null); }
    }
}
