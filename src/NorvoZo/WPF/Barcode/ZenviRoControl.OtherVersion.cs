/*
 * Hosts a barcode engine inside a WPF element, draws its image rotated by Angle and placed by
 * Alignment within the control's area, and exports it as engine data, a GDI+ metafile or an
 * encoded WPF bitmap. Dependency-property callbacks and CLR setters forward edits to the engine:
 * before initialization they only store values in DocumentProperties, afterwards they call the
 * engine's Set methods and UpdateBarcode. InitializeBarcode sets isInitialized and runs from
 * OnInitialized or lazily at the start of most Load, Save and print methods. GetOffset supplies
 * the placement used both by RenderBarcode for WPF output and by CreateMetafile for GDI+ output,
 * whose result is cached in metafile and rebuilt when metafileDirty is true or none exists.
 */
namespace NorvoZo.WPF.Barcode
{
    using global::NorvoZo.Barcode;
    using System;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;
    using System.Xml;
    using Point = System.Windows.Point;
    using IO = global::System.IO;

    public partial class ZenviRoControl : FrameworkElement, ILicensedComponent
    {
        /// <summary>
        /// Registers the type's dependency properties; the Width and Height overrides keep
        /// FrameworkElement's NaN default and add callbacks that keep controlSize in step with
        /// them.
        /// </summary>
        static ZenviRoControl()
        {
            FrameworkPropertyMetadata typeMetadata = new FrameworkPropertyMetadata();

            ZenviRoControl.WidthProperty = FrameworkElement.WidthProperty.AddOwner(typeof(ZenviRoControl),
                new FrameworkPropertyMetadata(Double.NaN, new PropertyChangedCallback(ZenviRoControl.widthChanged)));
            ZenviRoControl.HeightProperty = FrameworkElement.HeightProperty.AddOwner(typeof(ZenviRoControl),
                new FrameworkPropertyMetadata(Double.NaN, new PropertyChangedCallback(ZenviRoControl.heightChanged)));

            // Inherits marks BarcodeType, and the two properties registered below, as values that
            // flow down the element tree; each change reaches the engine only through the callback
            // registered with it.
            typeMetadata.Inherits = true;
            typeMetadata.DefaultValue = BarcodeType.Code128;
            typeMetadata.PropertyChangedCallback +=
                new PropertyChangedCallback(ZenviRoControl.barcodeTypeChanged);

            ZenviRoControl.BarcodeTypeProperty = DependencyProperty.Register("BarcodeType",
                typeof(NorvoZo.Barcode.BarcodeType), typeof(ZenviRoControl), typeMetadata);

            // A fresh metadata object is needed here, since the previous one carries BarcodeType's
            // Code128 default and its callback.
            typeMetadata = new FrameworkPropertyMetadata();
            typeMetadata.Inherits = true;
            typeMetadata.PropertyChangedCallback +=
                new PropertyChangedCallback(ZenviRoControl.textChanged);

            // With no default given, Text starts as null, and UpperTextLength below starts at 0.
            ZenviRoControl.TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(ZenviRoControl), typeMetadata);

            typeMetadata = new FrameworkPropertyMetadata();
            typeMetadata.Inherits = true;
            typeMetadata.PropertyChangedCallback += new PropertyChangedCallback(ZenviRoControl.upperTextLengthChanged);
            ZenviRoControl.UpperTextLengthProperty = DependencyProperty.Register("UpperTextLength", typeof(int), typeof(ZenviRoControl), typeMetadata);
        }

        /// <summary>
        /// Copies the new width into controlSize, which CreateMetafile, GetOffset and the bitmap
        /// export read; before initialization the value is only stored, so a Width set in XAML
        /// causes no redraw. A NaN (Auto) width is copied as is.
        /// </summary>
        private static void widthChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            ZenviRoControl control = (ZenviRoControl)target;

            control.controlSize.Width = (double)e.NewValue;

            if (control.isInitialized)
            {
                control.UpdateBarcode();
            }
        }

        /// <summary>
        /// Same as widthChanged, for the height.
        /// </summary>
        private static void heightChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            ZenviRoControl control = (ZenviRoControl)target;

            control.controlSize.Height = (double)e.NewValue;

            if (control.isInitialized)
            {
                control.UpdateBarcode();
            }
        }

        /// <summary>
        /// After initialization the engine switches type and redraws, then its resulting Text and
        /// UpperTextLength are copied back into the dependency properties. updatingProperties is
        /// held true around those two assignments so textChanged and upperTextLengthChanged skip
        /// them instead of pushing the values straight back into the engine and redrawing again.
        /// Before initialization only the engine's BarcodeType is stored; InitializeBarcode applies
        /// it later through SetBarcodeType.
        /// </summary>
        private static void barcodeTypeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ZenviRoControl control = sender as ZenviRoControl;
            if (control.isInitialized)
            {
                control.barcode.SetBarcodeType((BarcodeType)e.NewValue);
                control.UpdateBarcode();

                control.updatingProperties = true;
                control.Text = control.barcode.DocumentProperties.Text;
                control.UpperTextLength = control.barcode.DocumentProperties.UpperTextLength;
                control.updatingProperties = false;
            }
            else
            {
                control.barcode.BarcodeType = (BarcodeType)e.NewValue;
            }
        }

        /// <summary>
        /// Ignored while barcodeTypeChanged copies engine values back. Once initialized, the length
        /// goes through SetUpperTextLength and a redraw; before that it is written straight into
        /// DocumentProperties, where InitializeBarcode picks it up.
        /// </summary>
        private static void upperTextLengthChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ZenviRoControl control = sender as ZenviRoControl;
            if (control.updatingProperties == false)
            {
                if (control.isInitialized)
                {
                    control.barcode.SetUpperTextLength((int)e.NewValue);
                    control.UpdateBarcode();
                }
                else
                {
                    control.barcode.DocumentProperties.UpperTextLength = (int)e.NewValue;
                }
            }
        }

        /// <summary>
        /// Same pattern as upperTextLengthChanged: skipped during the copy-back in
        /// barcodeTypeChanged, applied with SetText and a redraw once initialized, otherwise only
        /// stored in DocumentProperties. A null text stored before initialization makes
        /// InitializeBarcode substitute the control's Name.
        /// </summary>
        private static void textChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ZenviRoControl control = sender as ZenviRoControl;
            if (control.updatingProperties == false)
            {
                if (control.isInitialized)
                {
                    control.barcode.SetText((string)e.NewValue);
                    control.UpdateBarcode();
                }
                else
                {
                    control.barcode.DocumentProperties.Text = (string)e.NewValue;
                }
            }
        }

        [DefaultValue(Alignment.MiddleCenter)]
        [CategoryAttribute("Layout"), LocalizedDescription("PROP_ALIGNMENT")]
        public Alignment Alignment
        {
            get
            {
                // Reads and writes go straight to DocumentProperties; without an engine the getter
                // reports MiddleCenter and the setter does nothing. Before initialization the new
                // alignment is only stored and takes effect with InitializeBarcode's redraw.
                return this.barcode != null ? this.barcode.DocumentProperties.Alignment : Alignment.MiddleCenter;
            }

            set
            {
                if (this.barcode != null)
                {
                    this.barcode.DocumentProperties.Alignment = value;
                    if (this.isInitialized)
                        this.UpdateBarcode();
                }
            }
        }

        /// <summary>
        /// Rotation in degrees, held by the control rather than the engine; GetOffset receives it
        /// reduced modulo 360 while the rotate transforms use the raw value, which gives the same
        /// turn, e.g. 450 rotates like 90. Setting it redraws only once initialized.
        /// </summary>
        [CategoryAttribute("Layout"), LocalizedDescription("PROP_ANGLE")]
        [DefaultValue(typeof(int), "0")]
        public int Angle
        {
            get
            {
                return this.angle;
            }

            set
            {
                this.angle = value;
                if (this.barcode != null)
                    if (this.isInitialized)
                        this.UpdateBarcode();
            }
        }

        [DefaultValue(typeof(Nullable<Color>), "null")]
        [LocalizedDescription("PROP_BACKCOLOR")]
        public Nullable<Color> BackColor
        {
            get
            {
                // null stands for the system window color: ToBackColorInfo(null) stores it under
                // the name "SystemColors.WindowColor", and this getter maps that name back to
                // null; any other stored value is converted with ToColor. Setting null stores the
                // system window color as it is at that moment.
                if (this.barcode.DocumentProperties.BackColor.IsNamed == true)
                {
                    if (this.barcode.DocumentProperties.BackColor.Name == "SystemColors.WindowColor")
                    {
                        return null;
                    }
                }

                return this.ToColor(this.barcode.DocumentProperties.BackColor);
            }

            set
            {
                this.barcode.SetBackColor(this.ToBackColorInfo(value));

                if (this.barcode != null)
                {
                    if (this.isInitialized)
                        this.UpdateBarcode();
                }
            }
        }

        [DefaultValue(typeof(Nullable<Color>), "null")]
        [LocalizedDescription("PROP_FORECOLOR")]
        public Nullable<Color> ForeColor
        {
            get
            {
                // Same mapping as BackColor, with SystemColors.WindowTextColor standing behind
                // null.
                if (this.barcode.DocumentProperties.ForeColor.IsNamed == true)
                {
                    if (this.barcode.DocumentProperties.ForeColor.Name == "SystemColors.WindowTextColor")
                    {
                        return null;
                    }
                }

                return this.ToColor(this.barcode.DocumentProperties.ForeColor);
            }

            set
            {
                this.barcode.SetForeColor(this.ToForeColorInfo(value));

                if (this.isInitialized)
                    this.UpdateBarcode();
            }
        }

        /// <summary>
        /// Text, BarcodeType and UpperTextLength are thin wrappers over their dependency
        /// properties, so every set runs the static change callbacks above, which decide whether
        /// the engine is updated at once or only stored.
        /// </summary>
        [CategoryAttribute("Appearance"), LocalizedDescription("PROP_TEXT")]
        public string Text
        {
            get 
            {
                return (string)GetValue(TextProperty);
            }
            
            set 
            { 
                SetValue(TextProperty, value); 
            }
        }

        [DefaultValue(BarcodeType.Code128)]
        [CategoryAttribute("Data"), LocalizedDescription("PROP_BARCODETYPE")]
        public NorvoZo.Barcode.BarcodeType BarcodeType
        {
            get 
            {
                return (BarcodeType)GetValue(BarcodeTypeProperty);
            }
            
            set 
            { 
                SetValue(BarcodeTypeProperty, value); 
            }
        }

        /// <summary>
        /// Stored directly in DocumentProperties, with no dependency property behind it; a change
        /// redraws only once initialized.
        /// </summary>
        [DefaultValue(true)]
        [LocalizedDescription("PROP_SHOWTEXT")]
        [CategoryAttribute("Behavior")]
        public bool ShowText
        {
            get
            {
                return this.barcode.DocumentProperties.ShowText;
            }

            set
            {
                this.barcode.DocumentProperties.ShowText = value;
                if (this.isInitialized)
                    this.UpdateBarcode();
            }
        }

        /// <summary>
        /// InitializeBarcode sets this to the Name's length when it uses the Name as the default
        /// text.
        /// </summary>
        [CategoryAttribute("Behavior"), LocalizedDescription("PROP_UPPERTEXTLENGTH")]
        public int UpperTextLength
        {
            get
            {
                return (int)GetValue(UpperTextLengthProperty);
            }

            set
            {
                SetValue(UpperTextLengthProperty, value);
            }
        }

        /// <summary>
        /// Internal read-only access to the engine's stored colors in their ColorInfo form,
        /// including the system-color names that the public BackColor and ForeColor report as null.
        /// </summary>
        [Obfuscation(Exclude = true)]
        internal ColorInfo BackColorAsInternalColor
        {
            get
            {
                return this.barcode.DocumentProperties.BackColor;
            }
        }

        [Obfuscation(Exclude = true)]
        internal ColorInfo ForeColorAsInternalColor
        {
            get
            {
                return this.barcode.DocumentProperties.ForeColor;
            }
        }

        [Obfuscation(Exclude = true)]
        internal SizeInfo ControlSize
        {
            get
            {
                // Returns a new SizeInfo built from controlSize, so callers cannot change the
                // control's size through it.
                return new SizeInfo(this.controlSize.Width, this.controlSize.Height);
            }
        }

        /// <summary>
        /// Starts at 150x150, the same size MeasureOverride asks for, with 96 dpi until
        /// UpdateResolution finds the real resolution. metafileDirty starts true so the first GDI+
        /// print or export builds a metafile.
        /// </summary>
        public ZenviRoControl()
        {
            this.metafileDirty = true;
            this.dpiX = 96.0;
            this.dpiY = 96.0;

            this.controlSize = new System.Windows.Size(150, 150);

            this.bounds = new RectangleInfo(0.0, 0.0, this.controlSize.Width, this.controlSize.Height);
            this.margins = new Margins(0F, 0F, 0F, 0F);
            this.barcode = new BarcodeEngine();
            this.barcode.Host = new BarcodeHost(this);

            // Both colors start as the named system colors, so BackColor and ForeColor read null
            // until set.
            this.barcode.DocumentProperties.BackColor = this.ToBackColorInfo(null);
            this.barcode.DocumentProperties.ForeColor = this.ToForeColorInfo(null);

            // Layout size changes replace controlSize and redraw, overriding whatever Width and
            // Height last stored there.
            this.SizeChanged += new SizeChangedEventHandler(this.OnSizeChanged);
        }
        
        /// <summary>
        /// Builds a GDI+ metafile the size of the control: a background fill over the whole area,
        /// then barcodeDrawing drawn at the GetOffset position under a rotation of Angle degrees
        /// about the barcode's centre. Control sizes are truncated to whole units, e.g. 150.7
        /// becomes 150.
        /// </summary>
        private object CreateMetafile(object barcodeDrawing)
        {
            // create rotation matrix
            object matrix = this.gdi.CreateMatrix();

            // apply transforms
            OffsetPoint offset = this.GetOffset((double)(this.angle % 360));

            // The pivot is the centre of the unrotated barcode rectangle placed at the offset, the
            // same centre RenderBarcode uses for WPF output.
            object center = this.gdi.CreatePoint((float)(offset.X + this.barcodeSize.Width / 2.0), (float)(offset.Y + this.barcodeSize.Height / 2.0));
            this.gdi.RotateAt(matrix, (float)this.angle, center);

            // create metafile
            object metafile = this.gdi.CreateMetafile(0, 0, (int)this.controlSize.Width, (int)this.controlSize.Height);

            object graphics = this.gdi.GetGraphics(metafile);
            this.gdi.SetMode(graphics, 2);

            // fill with backcolor
            object backBrush = this.gdi.CreateBrush(this.ToColor(this.barcode.DocumentProperties.BackColor));
            // The background is filled before the transform is set so it stays an upright
            // rectangle covering the whole metafile; only the barcode image is rotated.
            this.gdi.FillRectangle(graphics, backBrush, this.gdi.CreateRectangle(0F, 0F, (float)(int)this.controlSize.Width, (float)(int)this.controlSize.Height));

            // apply the rotation to the barcode
            this.gdi.SetTransform(graphics, matrix);            

            object targetRect = this.gdi.CreateRectangle((float)offset.X, (float)offset.Y, (float)this.barcodeSize.Width, (float)this.barcodeSize.Height);

            this.gdi.DrawImage(graphics, barcodeDrawing, targetRect);
            
            this.gdi.ReleaseGraphics(graphics);

            // The matrix is disposed here, while the metafile is returned to the caller, which
            // caches it.
            this.gdi.DisposeObject(matrix);

            return metafile;
        }

        /// <summary>
        /// Scales the 96-dpi baseline by the device transform of the presentation source, e.g. an
        /// M11 of 1.5 (150% scaling) gives 144 dpi. When the control is not connected to a source,
        /// the previous values, 96 at first, stay in place.
        /// </summary>
        void UpdateResolution()
        {
            // calculate screen resolution
            System.Windows.PresentationSource source = System.Windows.PresentationSource.FromVisual(this);
            if (source != null)
            {
                this.dpiX = 96.0 * source.CompositionTarget.TransformToDevice.M11;
                this.dpiY = 96.0 * source.CompositionTarget.TransformToDevice.M22;
            }
        }

        /// <summary>
        /// Named colors are parsed with ColorConverter from their stored name; names it cannot
        /// parse, and unnamed colors, fall back to the stored ARGB bytes.
        /// </summary>
        private Color ToColor(ColorInfo colorInfo)
        {
            if (colorInfo.IsNamed)
            {
                Color color;
                try
                {
                    color = (Color)ColorConverter.ConvertFromString(colorInfo.Name);
                }
                catch
                {
                    color = Color.FromArgb((byte)colorInfo.A, (byte)colorInfo.R, (byte)colorInfo.G, (byte)colorInfo.B);
                }

                return color;
            }

            return Color.FromArgb((byte)colorInfo.A, (byte)colorInfo.R, (byte)colorInfo.G, (byte)colorInfo.B);
        }

        /// <summary>
        /// Maps a WPF color to the engine's ColorInfo. A color equal to one of the Colors
        /// properties gets that property's name, e.g. opaque pure red becomes "Red"; where names
        /// share one value, such as Aqua and Cyan, the first returned by reflection wins, and
        /// GetProperties has no fixed order. The ARGB bytes are copied in every case. null selects
        /// SystemColors.WindowTextColor as it is at this call, stored under the name the ForeColor
        /// getter turns back into null.
        /// </summary>
        private ColorInfo ToForeColorInfo(Nullable<Color> color)
        {
            var colorInfo = new ColorInfo();
            if (color.HasValue)
            {
                var value = color.Value;

                var colorsType = typeof(Colors);
                foreach (PropertyInfo property in colorsType.GetProperties())
                {
                    if ((Color)property.GetValue(null, null) == value)
                    {
                        colorInfo = new ColorInfo(property.Name);
                        break;
                    }
                }

                colorInfo.A = value.A;
                colorInfo.R = value.R;
                colorInfo.G = value.G;
                colorInfo.B = value.B;
            }
            else
            {
                var value = SystemColors.WindowTextColor;

                colorInfo.Name = "SystemColors.WindowTextColor";
                colorInfo.IsNamed = true;
                colorInfo.A = value.A;
                colorInfo.R = value.R;
                colorInfo.G = value.G;
                colorInfo.B = value.B;
            }

            return colorInfo;
        }

        /// <summary>
        /// Same mapping as ToForeColorInfo, except that null selects SystemColors.WindowColor under
        /// the name the BackColor getter turns back into null.
        /// </summary>
        private ColorInfo ToBackColorInfo(Nullable<Color> color)
        {
            var colorInfo = new ColorInfo();
            if (color.HasValue)
            {
                var value = color.Value;

                var colorsType = typeof(Colors);
                foreach (PropertyInfo property in colorsType.GetProperties())
                {
                    if ((Color)property.GetValue(null, null) == value)
                    {
                        colorInfo = new ColorInfo(property.Name);
                        break;
                    }
                }

                colorInfo.A = value.A;
                colorInfo.R = value.R;
                colorInfo.G = value.G;
                colorInfo.B = value.B;
            }
            else
            {
                var value = SystemColors.WindowColor;

                colorInfo.Name = "SystemColors.WindowColor";
                colorInfo.IsNamed = true;
                colorInfo.A = value.A;
                colorInfo.R = value.R;
                colorInfo.G = value.G;
                colorInfo.B = value.B;
            }

            return colorInfo;
        }

        /// <summary>
        /// Computes where the unrotated barcode rectangle (barcodeSize) must be placed so that,
        /// once rotated about its own centre, its bounding box lands at the requested alignment.
        /// For top-left, left and top are how far the rotated bounding box overhangs the unrotated
        /// rectangle. Example, a 200x100 barcode at 90 degrees: halves 100 and 50, cosine 0, sine
        /// parts 100 and 50, rotated halves 100 (height) and 50 (width), so left = -50 and top =
        /// 50; the 200x100 rectangle at (-50, 50) turns into a 100x200 box spanning (0, 0) to (100,
        /// 200).
        /// </summary>
        private OffsetPoint GetOffset(double angle)
        {
            double halfHeight = this.barcodeSize.Height / 2.0;
            double halfWidth = this.barcodeSize.Width / 2.0;
            // Angles from 90 up to 270 are reflected to 180 minus the angle, e.g. 120 becomes 60
            // and 200 becomes -20, which keeps the cosine non-negative for angles 0 to 359 so the
            // bounding-box sums below stay positive.
            angle = ((angle >= 90.0) && (angle < 270.0)) ? 90.0 - (angle - 90.0) : angle;

            double cosWidth = Math.Cos((angle * Math.PI) / 180.0) * halfWidth;
            double cosHeight = Math.Cos((angle * Math.PI) / 180.0) * halfHeight;

            // The sine parts come from the Pythagorean identity, giving the absolute sine times
            // each half side; at 0 degrees the difference is exactly zero, so they are 0.
            double sinWidth = Math.Sqrt((halfWidth * halfWidth) - (cosWidth * cosWidth));
            double sinHeight = Math.Sqrt((halfHeight * halfHeight) - (cosHeight * cosHeight));

            // Half height and half width of the rotated rectangle's bounding box, e.g. 200x100 at
            // 0 degrees gives 50 and 100, the unrotated halves.
            double rotatedHalfHeight = sinWidth + cosHeight;
            double rotatedHalfWidth = sinHeight + cosWidth;

            double left = rotatedHalfWidth - halfWidth;
            double top = rotatedHalfHeight - halfHeight;

            // Centred cases replace the value with one that centres barcodeImage in the control;
            // right and bottom cases put barcodeImage against the far edge and subtract the
            // overhang again, mirroring the top-left margin. Left and top cases keep the overhang.
            switch (this.barcode.DocumentProperties.Alignment)
            {
                case Alignment.TopCenter:
                    {
                        left = this.controlSize.Width / 2.0 - this.barcodeImage.Width / 2.0;
                    }
                    break;
                case Alignment.TopRight:
                    {
                        left = this.controlSize.Width - this.barcodeImage.Width - left;
                    }
                    break;
                case Alignment.MiddleLeft:
                    {
                        top = this.controlSize.Height / 2.0 - this.barcodeImage.Height / 2.0;
                    }
                    break;
                case Alignment.MiddleCenter:
                    {
                        left = this.controlSize.Width / 2.0 - this.barcodeImage.Width / 2.0;
                        top = this.controlSize.Height / 2.0 - this.barcodeImage.Height / 2.0;
                    }
                    break;
                case Alignment.MiddleRight:
                    {
                        left = this.controlSize.Width - this.barcodeImage.Width - left;
                        top = this.controlSize.Height / 2.0 - this.barcodeImage.Height / 2.0;
                    }
                    break;
                case Alignment.BottomLeft:
                    {
                        top = this.controlSize.Height - this.barcodeImage.Height - top;
                    }
                    break;
                case Alignment.BottomCenter:
                    {
                        left = this.controlSize.Width / 2.0 - this.barcodeImage.Width / 2.0;
                        top = this.controlSize.Height - this.barcodeImage.Height - top;
                    }
                    break;
                case Alignment.BottomRight:
                    {
                        left = this.controlSize.Width - this.barcodeImage.Width - left;
                        top = this.controlSize.Height - this.barcodeImage.Height - top;
                    }
                    break;
                // TopLeft and any unlisted alignment keep the overhang offsets, which put the
                // rotated box's corner at the control's origin.
                case Alignment.TopLeft:
                default:
                    break;
            }

            return new OffsetPoint(left, top);
        }

        /// <summary>
        /// Draws the control into a WPF drawing context: a background rectangle covering the scaled
        /// control area, then the image in the scaled barcode rectangle rotated by Angle about its
        /// centre. scaleX and scaleY multiply offsets and sizes but not the angle, e.g. an offset
        /// of (-50, 50) at scale 2 becomes (-100, 100). Returns the same context it was given.
        /// </summary>
        private DrawingContext RenderBarcode(DrawingContext drawingContext, ImageSource image, double scaleX, double scaleY)
        {
            // apply transforms
            OffsetPoint offset = this.GetOffset((double)(this.angle % 360));
            offset = new OffsetPoint(offset.X * scaleX, offset.Y * scaleY);
            Point center = new Point(offset.X + this.barcodeSize.Width * scaleX / 2.0, offset.Y + this.barcodeSize.Height * scaleY / 2.0);

            // fill with backcolor
            drawingContext.DrawRectangle(new SolidColorBrush(this.ToColor(this.barcode.DocumentProperties.BackColor)), null,
                    new Rect(0, 0, this.controlSize.Width * scaleX, this.controlSize.Height * scaleY));

            // Pushed after the background so only the image is rotated; the Pop below restores the
            // context so later drawing into a shared context, as in PrintPaint, is not rotated.
            drawingContext.PushTransform(new RotateTransform(this.angle, center.X, center.Y));

            drawingContext.DrawImage(image, new Rect((float)offset.X, (float)offset.Y, this.barcodeSize.Width * scaleX, this.barcodeSize.Height * scaleY));
            drawingContext.Pop();

            return drawingContext;
        }

        /// <summary>
        /// Applies everything stored before initialization in one pass. An engine text that is
        /// still null, or that equals the Name with UpperTextLength 0, is replaced by the Name,
        /// with UpperTextLength set to its length, e.g. Name "barcode1" gives text "barcode1" and
        /// length 8. SetBarcodeType applies the stored type before a single redraw, and the
        /// engine's values are then copied into the dependency properties. isInitialized is set
        /// last, so those copies only reach the engine's stored fields through the callbacks and
        /// cause no further redraws.
        /// </summary>
        private void InitializeBarcode()
        {
            if (this.barcode.DocumentProperties.Text == null ||
                (this.barcode.DocumentProperties.Text == this.Name &&
                this.barcode.DocumentProperties.UpperTextLength == 0))
            {
                this.barcode.DocumentProperties.Text = this.Name;
                this.barcode.DocumentProperties.UpperTextLength = this.Name.Length;
            }

            this.barcode.SetBarcodeType(this.barcode.BarcodeType);
            this.UpdateBarcode();

            this.Text = this.barcode.DocumentProperties.Text;
            this.UpperTextLength = this.barcode.DocumentProperties.UpperTextLength;
            this.BarcodeType = this.barcode.BarcodeType;

            this.isInitialized = true;
        }

        /// <summary>
        /// Restores the control from a BarcodeData snapshot. isInitialized is cleared first so the
        /// dependency-property and Width/Height assignments below only store values instead of each
        /// redrawing. Each value is written both to the engine and to the control: the direct
        /// engine write still takes effect when the dependency property already holds that value
        /// and WPF raises no change callback. Angle goes to the field, bypassing the Angle setter's
        /// redraw; one SetBarcodeType and UpdateBarcode at the end apply it all.
        /// </summary>
        [Obfuscation(Exclude = true)]
        internal void LoadSerializedData(BarcodeData p_bdData)
        {
            this.isInitialized = false;

            this.barcode.DocumentProperties.Alignment = p_bdData.Alignment;
            this.angle = p_bdData.Angle;

            this.Text = this.barcode.DocumentProperties.Text = p_bdData.Text;

            this.UpperTextLength = this.barcode.DocumentProperties.UpperTextLength = p_bdData.UpperTextLength;

            this.BarcodeType = this.barcode.BarcodeType = p_bdData.BarcodeType;

            this.Width = p_bdData.Size.Width;
            this.Height = p_bdData.Size.Height;

            this.barcode.DocumentProperties.BackColor = p_bdData.BackColor;
            this.barcode.DocumentProperties.ForeColor = p_bdData.ForeColor;

            this.barcode.DocumentProperties.ShowText = p_bdData.ShowText;

            this.barcode.SetBarcodeType(this.barcode.BarcodeType);
            this.UpdateBarcode();

            this.isInitialized = true;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Asks for 150x150, or takes all of the available size when either side is smaller,
            // with 150 in place of an unbounded side.
            // Example: 100x400 available returns 100x400, 100 x infinity returns 100x150.
            if (availableSize.Width < 150F || availableSize.Height < 150F)
                return new Size(
                    double.IsInfinity(availableSize.Width) ? 150F : availableSize.Width,
                    double.IsInfinity(availableSize.Height) ? 150F : availableSize.Height);

            return new Size(150F, 150F);
        }

        /// <summary>
        /// Draws barcodeImage at scale 1 on top of the base rendering.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            this.RenderBarcode(drawingContext, this.barcodeImage, 1, 1);
        }

        /// <summary>
        /// WPF raises this after the element's XAML attributes are applied, so InitializeBarcode
        /// sees all of them at once.
        /// </summary>
        protected override void OnInitialized(System.EventArgs e)
        {
            base.OnInitialized(e);

            this.InitializeBarcode();
        }

        /// <summary>
        /// Runs whether or not the control is initialized, replacing controlSize with the laid-out
        /// size and redrawing.
        /// </summary>
        void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
          // update value
          this.controlSize = e.NewSize;
          this.UpdateBarcode();
        }

        /// <summary>
        /// Runs InitializeBarcode first if needed, then reads through the engine; without a format
        /// argument XML is used.
        /// </summary>
        public void Load(System.IO.Stream stream)
        {
            if (this.isInitialized == false)
                this.InitializeBarcode();
            
            if (this.barcode != null)
                this.barcode.Load(stream, SerializationFormat.Xml);
        }

        public void Load(System.IO.Stream stream, SerializationFormat format)
        {
            if (this.isInitialized == false)
                this.InitializeBarcode();
            
            if (this.barcode != null)
                this.barcode.Load(stream, format);
        }

        public void Load(string fileName)
        {
            if (this.isInitialized == false)
                this.InitializeBarcode();

            // The overload called here repeats the initialization check, which now finds
            // isInitialized already true.
            this.Load(fileName, SerializationFormat.Xml);
        }

        public void Load(string fileName, SerializationFormat format)
        {
            if (this.isInitialized == false)
                this.InitializeBarcode();
            
            if (this.barcode != null)
                this.barcode.Load(fileName, format);
        }

        public void Load(System.IO.TextReader textReader)
        {
            if (this.barcode != null)
                this.barcode.Load(textReader);
        }
        
        public void Load(System.Xml.XmlReader xmlReader)
        {
            if (this.isInitialized == false)
                this.InitializeBarcode();
            
            if (this.barcode != null)
                this.barcode.Load(xmlReader);
        }

        /// <summary>
        /// Renders onto a caller-supplied GDI+ surface; graphics and rect are typed object and
        /// handed on to the gdi helper. The metafile is built only when metafileDirty is true or
        /// none exists, and reused otherwise. Any exception in the block, including ones from
        /// preparing the drawing, is replaced by an ArgumentException with a fixed message.
        /// </summary>
        public void PrintPaint(object graphics, object rect)
        {
            if (this.isInitialized == false)
                this.InitializeBarcode();

            try
            {
                if (this.metafileDirty == true || this.metafile == null)
                {
                    this.PrepareBarcodeDrawing(graphics);
                    this.metafile = this.CreateMetafile(this.barcodeDrawing);
                    this.metafileDirty = false;
                }

                this.gdi.DrawMetafile(graphics, this.metafile, rect);
            }
            catch
            {
                throw new System.ArgumentException("The parameter graphics must be an object of tpye System.Drawing.Graphics and the parameter rect of type System.Drawing.Rectangle.");
            }
        }

        public void PrintPaint(System.Windows.Media.DrawingContext drawingContext, double stretchFactor)
        {
            if (this.isInitialized == false)
                this.InitializeBarcode();

            // The same stretch factor scales the background and the barcode on both axes.
            this.RenderBarcode(drawingContext, this.barcodeImage, stretchFactor, stretchFactor);
        }

        /// <summary>
        /// The Save overloads initialize first, so a control that was never initialized saves the
        /// Name-based default text and the stored type; overloads without a format write XML.
        /// </summary>
        public void Save(System.IO.Stream stream)
        {
            if (this.isInitialized == false)
                this.InitializeBarcode();
            
            if (this.barcode != null)
                this.barcode.Save(stream, SerializationFormat.Xml);
        }

        public void Save(System.IO.Stream stream, SerializationFormat format)
        {
            if (this.isInitialized == false)
                this.InitializeBarcode();

            if (this.barcode != null)
                this.barcode.Save(stream, format);
        }

        public void Save(string fileName)
        {
            if (this.isInitialized == false)
                this.InitializeBarcode();
            
            if (this.barcode != null)
                this.barcode.Save(fileName, SerializationFormat.Xml);
        }

        public void Save(string fileName, SerializationFormat format)
        {
            if (this.isInitialized == false)
                this.InitializeBarcode();

            if (this.barcode != null)
                this.barcode.Save(fileName, format);
        }

        public void Save(System.IO.TextWriter textWriter)
        {
            if (this.isInitialized == false)
                this.InitializeBarcode();
            
            if (this.barcode != null)
                this.barcode.Save(textWriter);
        }

        public void Save(System.Xml.XmlWriter xmlWriter)
        {
            if (this.isInitialized == false)
                this.InitializeBarcode();
            
            if (this.barcode != null)
                this.barcode.Save(xmlWriter);
        }

        /// <summary>
        /// Opens the file with FileMode.Create, replacing any existing file, and writes the WPF
        /// bitmap through the stream overload; the using block closes the file afterwards.
        /// </summary>
        public void SaveImage(string imageFileName, ImageFormat format)
        {
            if (this.isInitialized == false)
                this.InitializeBarcode();

            using (var stream = new System.IO.FileStream(imageFileName, IO.FileMode.Create))
                this.SaveImage(stream, format);
        }

        /// <summary>
        /// GDI+ export to a file: builds the metafile on demand as PrintPaint does, using a
        /// Graphics created for a null window handle and disposed as soon as the drawing is
        /// prepared. EMF is recorded into a new metafile, WMF is refused, and every other format
        /// goes through Metafile.Save.
        /// </summary>
        public void SaveImage(string imageFileName,
            System.Drawing.Imaging.ImageFormat format)
        {
            using (var stream = new System.IO.FileStream(imageFileName, IO.FileMode.Create))
            {
                if (this.metafileDirty || this.metafile == null)
                {
                    using (var screenGraphics = System.Drawing.Graphics.FromHwndInternal(System.IntPtr.Zero))
                        this.PrepareBarcodeDrawing(screenGraphics);
                    this.metafile = this.CreateMetafile(this.barcodeDrawing);
                    this.metafileDirty = false;
                }

                // GDI+ has no EMF encoder, so EMF output is made by recording a new metafile on
                // the stream, referenced to the device context of a Graphics for a null window
                // handle, and replaying the cached metafile into it at the origin; disposing the
                // Graphics and then the metafile completes the recording.
                if (format.Guid == System.Drawing.Imaging.ImageFormat.Emf.Guid)
                {
                    var graphics = System.Drawing.Graphics.FromHwndInternal(System.IntPtr.Zero);
                    var hdc = graphics.GetHdc();
                    var emf = new System.Drawing.Imaging.Metafile(stream, hdc);
                    graphics.ReleaseHdc();
                    graphics.Dispose();
                    graphics = System.Drawing.Graphics.FromImage(emf);
                    graphics.DrawImage(
                        (System.Drawing.Imaging.Metafile)this.metafile,
                        new System.Drawing.Point(0, 0));
                    graphics.Dispose();
                    emf.Dispose();
                }
                else if (format.Guid == System.Drawing.Imaging.ImageFormat.Wmf.Guid)
                {
                    stream.Close();
                    throw new System.NotSupportedException();
                }
                else
                {
                    ((System.Drawing.Imaging.Metafile)this.metafile).Save(stream, format);
                }

                stream.Close();
            }
        }

        /// <summary>
        /// Stream counterpart of the file overload above, with the same on-demand metafile build
        /// and the same three format branches.
        /// </summary>
        public void SaveImage(System.IO.Stream imageStream,
            System.Drawing.Imaging.ImageFormat format)
        {
            if (this.metafileDirty || this.metafile == null)
            {
                using (var screenGraphics = System.Drawing.Graphics.FromHwndInternal(System.IntPtr.Zero))
                    this.PrepareBarcodeDrawing(screenGraphics);
                this.metafile = this.CreateMetafile(this.barcodeDrawing);
                this.metafileDirty = false;
            }

            if (format.Guid == System.Drawing.Imaging.ImageFormat.Emf.Guid)
            {
                var graphics = System.Drawing.Graphics.FromHwndInternal(System.IntPtr.Zero);
                var hdc = graphics.GetHdc();
                var emf = new System.Drawing.Imaging.Metafile(imageStream, hdc);
                graphics.ReleaseHdc();
                graphics.Dispose();
                graphics = System.Drawing.Graphics.FromImage(emf);
                graphics.DrawImage(
                    (System.Drawing.Imaging.Metafile)this.metafile,
                    new System.Drawing.Point(0, 0));
                graphics.Dispose();
                emf.Dispose();
            }
            else if (format.Guid == System.Drawing.Imaging.ImageFormat.Wmf.Guid)
            {
                // WMF output is refused before anything is written to the stream.
                throw new System.NotSupportedException();
            }
            else
            {
                ((System.Drawing.Imaging.Metafile)this.metafile).Save(imageStream, format);
            }
        }

        /// <summary>
        /// WPF export: renders the control at scale 1 into a DrawingVisual, rasterizes it to a
        /// RenderTargetBitmap and encodes one frame with the encoder for the chosen format into
        /// imageStream.
        /// </summary>
        public void SaveImage(System.IO.Stream imageStream,
            ImageFormat format)
        {
            if (this.isInitialized == false)
                this.InitializeBarcode();

            BitmapEncoder encoder = null;

            var visual = new DrawingVisual();
            // Disposing the context at the end of the using block commits the drawing to the
            // visual before it is rendered.
            using (DrawingContext drawingContext = visual.RenderOpen())
            {
                this.RenderBarcode(drawingContext, this.barcodeImage, 1, 1);
            }

            // Pixel size is the control size at the dpi last found by UpdateResolution, truncated to
            // whole pixels.
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)(this.controlSize.Width * this.dpiX / 96), (int)(this.controlSize.Height * this.dpiY / 96),
                 this.dpiX, this.dpiY, System.Windows.Media.PixelFormats.Default);

            // E.g. at 144 dpi a 150x150 control gives 225x225 pixels, and the bitmap's dpi makes
            // the drawing, laid out in 96-dpi units, fill them.
            bitmap.Render(visual);

            switch (format)
            {
                case ImageFormat.BMP:
                    {
                        encoder = new BmpBitmapEncoder();
                    }
                    break;
                case ImageFormat.GIF:
                    {
                        encoder = new GifBitmapEncoder();
                    }
                    break;
                case ImageFormat.JPEG:
                    {
                        encoder = new JpegBitmapEncoder();
                    }
                    break;
                case ImageFormat.PNG:
                    {
                        encoder = new PngBitmapEncoder();
                    }
                    break;
                case ImageFormat.TIFF:
                    {
                        encoder = new TiffBitmapEncoder();
                    }
                    break;
                case ImageFormat.WMP:
                    {
                        encoder = new WmpBitmapEncoder();
                    }
                    break;
                default:
                    {
                        break;
                    }
            }

            // The rendered bitmap becomes the encoder's single frame before it is written to the
            // stream.
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            encoder.Save(imageStream);
        }
    }
}
