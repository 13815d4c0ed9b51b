namespace NorvoZo.WPF.Barcode
{
	using System;
	using System.Windows;
	using System.Windows.Media;
	using System.ComponentModel;
	using System.Windows.Media.Imaging;
	using System.Windows.Threading;

	using System.IO;
	using System.Xml;
	using System.Reflection;
	using System.Globalization;
	using Gdi = System.Drawing;

    using NorvoZo.Barcode;
    using ReflectedDrawing;

    /// <summary>
    /// This Class implements a barcode control.
    /// </summary>
    [LicenseProvider(typeof(ComponentLicenseProvider))]
    public class ZenviRoControl : FrameworkElement, ILicensedComponent
    {
        #region Fields

        /// <summary>
        /// Holds the text item, the type settings and the computed bar list (m_rcCheckSum) that
        /// every drawing method reads; its m_oParent points back to this control.
        /// </summary>
        internal NorvoZo.Barcode.ZenviRoCore core;
        /// <summary>
        /// WPF drawing built by the last UpdateImage; PaintF draws it, and calcImageSourcePosition
        /// reads its size.
        /// </summary>
        private ImageSource m_imgSource;
        private SolidColorBrush m_brForeground;
        /// <summary>
        /// Created on the first drawBarcodeToImage call from the graphics passed in; rotateImage
        /// and PrintPaint use it, so they can only run after a print image has been prepared.
        /// </summary>
        private GraphicsBridge graphicEngine;
        /// <summary>
        /// Rotation in degrees, clockwise as WPF and System.Drawing apply it; any int is accepted,
        /// and the position methods reduce it modulo 360.
        /// </summary>
        private int m_iAngle;
        /// <summary>
        /// True means m_oRotatedImage must be rebuilt before the next print or System.Drawing
        /// export; it starts true so that the first such call builds the metafile.
        /// </summary>
        private bool m_bRotatedImageStale;
        /// <summary>
        /// Set only while OnBarcodeTypeChanged writes the core's adjusted text back, so that the
        /// Text and UpperTextLength callbacks return at once.
        /// </summary>
        private bool m_bUpdatingProperties;
        /// <summary>
        /// False until UpdateControlData or LoadSerializedData completes; while it is false, the
        /// property callbacks and most setters only store values and skip setBarcodeType and
        /// UpdateImage.
        /// </summary>
        private bool m_bCompleteControlData;
        /// <summary>
        /// Pixels per module, taken from calcLineWidth or calcLineWidth2DCodes; module counts from
        /// the core are multiplied by it to get bar positions, widths, quiet-zone offsets and text
        /// size.
        /// </summary>
        private double m_lLineWidth;
        /// <summary>
        /// Device DPI, 96 until CheckDPI finds a presentation source; all document-unit and point
        /// conversions use these two values.
        /// </summary>
        private double m_dDpiX;
        private double m_dDpiY;
        /// <summary>
        /// Screen text size, set while createDrawingImage runs; drawBarcodeToImage reuses it for
        /// EAN13 strings, so the print path relies on a screen build having run first.
        /// </summary>
        private double m_lFontSize;
        /// <summary>
        /// Unrotated print metafile sized to m_dRotatedImageRect; rotateImage places it onto the
        /// control-sized metafile.
        /// </summary>
        private object m_oGraphicsImage;
        /// <summary>
        /// Cached rotated metafile of the control size, used by PrintPaint and the System.Drawing
        /// SaveImage overloads.
        /// </summary>
        private object m_oRotatedImage;
        /// <summary>
        /// Control size in device-independent pixels, updated by SizeChanged and the Width and
        /// Height callbacks; every layout calculation starts from it.
        /// </summary>
        private Size m_size;
        /// <summary>
        /// Barcode box with its quiet zone, placed inside the image rectangle; createDrawingImage
        /// and drawBarcodeToImage both write it, and rotateImage, PaintF and both position methods
        /// read it for the rotation centre and the draw size.
        /// </summary>
        private Rect m_rBorderRect;
        /// <summary>
        /// Unrotated area the barcode fills, chosen so that the rotated result fits the control;
        /// each of its sides is at least 1.
        /// </summary>
        private DoubleRect m_dRotatedImageRect;
        private BarcodeTypeSettings m_btbSettings;
        private IComponentLicense license;
        /// <summary>
        /// Set once in the constructor; when true, PaintF and rotateImage draw the watermark and
        /// rendering starts the message timers.
        /// </summary>
        private bool isTrial;
        private DispatcherTimer trialTimer;
        /// <summary>
        /// Base size for the WPF watermark text; PaintF measures at this size and scales it to the
        /// control.
        /// </summary>
        private double trialFontSize;
        /// <summary>
        /// Only the colour is used; its alpha is replaced with 150 each time the watermark is
        /// drawn.
        /// </summary>
        private SolidColorBrush watermark = new SolidColorBrush(Colors.Gray);
        /// <summary>
        /// Multiplier for the System.Drawing watermark font; it stays 1.0 in this class.
        /// </summary>
        private double gdiFontScale = 1.0;

        #endregion

        #region Constructor

        /// <summary>
        /// Initial neu ZenviRoControl
        /// </summary>
        public ZenviRoControl()
        {
            // Starting stale makes the first PrintPaint or System.Drawing SaveImage build the
            // metafile, even though no build has run yet.
            m_bRotatedImageStale = true;
            m_dDpiY = 96;
            m_dDpiX = 96;
            m_lFontSize = 1.0;
            this.trialFontSize = 1.0;
            
            // Matches the size MeasureOverride asks for, so the layout helpers have a size before
            // the first SizeChanged.
            m_size = new Size(150, 150);
            m_dRotatedImageRect = new DoubleRect(0, 0, m_size.Width, m_size.Height);

            // LicenseManager.Validate throws a LicenseException when no license can be granted, so
            // construction stops here in that case.
            this.license = (IComponentLicense)LicenseManager.Validate(typeof(ZenviRoControl), this);
            // The CODEBASE level marks a trial, which later turns on the watermark and the message
            // timers.
            this.isTrial = (this.license.GetLicenseLevel() == LicenseLevel.CODEBASE);

            core = new NorvoZo.Barcode.ZenviRoCore();

            // The parent link is set before BarcodeTypeSettings is created, because that object
            // receives this core.
            core.m_oParent = new ControlReference(this);
            m_btbSettings = new BarcodeTypeSettings(core, this);
            
            SizeChanged += new SizeChangedEventHandler(ZenviRoControl_SizeChanged);

            // Passing null selects the system window colours and marks them as extra colours,
            // which makes the BackColor and ForeColor getters return null.
            core.m_tbTextItem.BackColor = GetInternalBackColorFromColor(null);
            core.m_tbTextItem.ForeColor = GetInternalForeColorFromColor(null);
        }

        /// <summary>
        /// Rebuilds on every size change, even before m_bCompleteControlData is set, so the drawing
        /// follows layout at once.
        /// </summary>
        void ZenviRoControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            m_size = e.NewSize;
            UpdateImage();
        }
        
        #endregion

        #region Events

        /// <summary>
        /// Asks for 150 x 150 when at least that much is offered, otherwise for the whole available
        /// size, with 150 in place of an unbounded side.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            if (availableSize.Width >= 150 &&
                availableSize.Height >= 150)
                return new Size(150, 150);
            
            // An unbounded side becomes 150. For example, an offer of 100 x infinity gives 100 x
            // 150, while 200 x infinity passes the first test and gives 150 x 150.
            return new Size(
                double.IsInfinity(availableSize.Width) ? 150 : availableSize.Width,
                double.IsInfinity(availableSize.Height) ? 150 : availableSize.Height);
        }

        /// <summary>
        /// Starts the trial timers on the first render; this call does nothing when the control is
        /// not a trial or is in design mode.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            this.StartTrialTimer();

            base.OnRender(drawingContext);

            // Stretch 1 on both axes draws at the control size; the print overload passes other
            // factors.
            PaintF(drawingContext, m_imgSource, 1, 1);
        }

        #endregion

        #region private functions
        /// <summary>
        /// Restores state from serialized data. m_bCompleteControlData is cleared first, so the
        /// property writes below only store values and the single setBarcodeType and UpdateImage at
        /// the end do the rebuild.
        /// </summary>
        [System.Reflection.Obfuscation(Exclude = true)]
        internal void LoadSerializedData(ZenviRoControlSerializationData p_bdData)
        {
            m_bCompleteControlData = false;
            core.m_tbTextItem.AdditionalTextAlignment = p_bdData.m_aAdditionalTextAlignment;

            m_iAngle = p_bdData.m_iAngle;
            // The core field is assigned directly as well, because a dependency property callback
            // runs only when the value changes, and an equal Text would otherwise leave the core
            // unchanged.
            Text = core.m_tbTextItem.Text = p_bdData.m_tbTextItem_sText;

            UpperTextLength = core.m_tbTextItem.UpperTextLength = p_bdData.m_tbTextItem_iUpperTextLength;
            
            // While the flag is false, OnBarcodeTypeChanged only copies the type into the core.
            BarcodeType = (core.m_ctBarcodeType = p_bdData.m_ctBarcodeType);
            
            // These go through the overridden Width and Height properties, whose callback updates
            // m_size without rebuilding yet.
            Width = p_bdData.m_inSize.wWidth;
            Height = p_bdData.m_inSize.wHeight;

            core.m_tbTextItem.BackColor = p_bdData.m_tbTextItem_BackColor;
            core.m_tbTextItem.ForeColor = p_bdData.m_tbTextItem_ForeColor;
            core.m_tbTextItem.ShowText = p_bdData.m_tbTextItem_bShowText;
            
            // Recomputes the code only after text, length, type and colours are all in place.
            core.setBarcodeType(core.m_ctBarcodeType);

            UpdateImage();

            // From here on, property changes rebuild the drawing at once.
            m_bCompleteControlData = true;
        }

        /// <summary>
        /// Rebuilds the screen drawing from the current size, angle, type and text; the steps run
        /// in order because each one reads fields that the step before it writes.
        /// </summary>
        [System.Reflection.Obfuscation(Exclude = true)]
        internal void UpdateImage()
        {
            // DPI comes first, because every unit conversion below uses m_dDpiX and m_dDpiY.
            CheckDPI();
            
            // Stacked and MaxiCode types are fitted from their own module aspect ratio at every
            // angle. Other types keep the control size at multiples of 180 degrees and swap the
            // sides at other multiples of 90; for example, 200 x 100 at 90 or -90 becomes 100 x
            // 200, while 45 degrees is computed.
            if (core.m_bsSettings.m_ctType == BarcodeType.PDF417 ||
            core.m_bsSettings.m_ctType == BarcodeType.MicroPDF417 ||
            core.m_bsSettings.m_ctType == BarcodeType.MaxiCode)
                m_dRotatedImageRect = calcRotatedImageRectangle(m_iAngle);
            else if (m_iAngle % 180 == 0)
                m_dRotatedImageRect = new DoubleRect(0, 0, m_size.Width, m_size.Height);
            else if (m_iAngle % 90 == 0 &&
                m_iAngle % 180 != 0)
                m_dRotatedImageRect = new DoubleRect(0, 0, m_size.Height, m_size.Width);
            else
                m_dRotatedImageRect = calcRotatedImageRectangle(m_iAngle);

            // Raises each side to at least 1; for example, a 0.4 x 80 result becomes 1 x 80, so
            // the metafile sizes and text limits that use these sides are not zero.
            m_dRotatedImageRect = m_dRotatedImageRect.Height < 1 || m_dRotatedImageRect.Width < 1 ?
                        new DoubleRect(
                                    0, 0,
                                    Math.Max(m_dRotatedImageRect.Width, 1),
                                    Math.Max(m_dRotatedImageRect.Height, 1)) : m_dRotatedImageRect;

            // The module width depends on the final image rectangle, so it is computed only after
            // that rectangle is fixed.
            if (core.m_bsSettings.m_bIs2DBarcode)
                m_lLineWidth = calcLineWidth2DCodes();
            else
                m_lLineWidth = calcLineWidth();

            // The bounding box uses m_lLineWidth, so it must follow the line-width step.
            DoubleRect rBb = calcRotatedBarcodeBoundingBox();

            // Besides returning the drawing, this call writes m_rBorderRect, m_brForeground and
            // m_lFontSize, which painting and the print path read.
            m_imgSource = createDrawingImage(rBb);
            // Marks the cached print metafile as stale, so PrintPaint and the System.Drawing
            // SaveImage overloads rebuild it.
            m_bRotatedImageStale = true;
            
            // Schedules OnRender, which paints the new drawing.
            this.InvalidateVisual();
        }

        /// <summary>
        /// Same geometry steps as UpdateImage, but the result is a System.Drawing metafile kept in
        /// m_oGraphicsImage for printing and export. It also overwrites m_rBorderRect, which
        /// rotateImage then reads.
        /// </summary>
        private void preparePrintImage(object p_goTmpGraphics)
        {
            // Picks up the current DPI first, because every conversion below uses it.
            CheckDPI();

            if (core.m_bsSettings.m_ctType == BarcodeType.PDF417 ||
                    core.m_bsSettings.m_ctType == BarcodeType.MicroPDF417 ||
                    core.m_bsSettings.m_ctType == BarcodeType.MaxiCode)
                m_dRotatedImageRect = calcRotatedImageRectangle(m_iAngle);
            else if (m_iAngle % 180 == 0)
                m_dRotatedImageRect = new DoubleRect(0, 0, m_size.Width, m_size.Height);
            else if (m_iAngle % 90 == 0 &&
                m_iAngle % 180 != 0)
                m_dRotatedImageRect = new DoubleRect(0, 0, m_size.Height, m_size.Width);
            else
                m_dRotatedImageRect = calcRotatedImageRectangle(m_iAngle);

            m_dRotatedImageRect = m_dRotatedImageRect.Height < 1 || m_dRotatedImageRect.Width < 1 ?
                        new DoubleRect(
                                    0, 0,
                                    Math.Max(m_dRotatedImageRect.Width, 1),
                                    Math.Max(m_dRotatedImageRect.Height, 1)) : m_dRotatedImageRect;

            if (core.m_bsSettings.m_bIs2DBarcode)
                m_lLineWidth = calcLineWidth2DCodes();
            else
                m_lLineWidth = calcLineWidth();

            DoubleRect ogPrintRotatedBoundingBox = calcRotatedBarcodeBoundingBox();

            // Also creates graphicEngine on the first call, from the graphics passed in.
            m_oGraphicsImage = drawBarcodeToImage(p_goTmpGraphics, ogPrintRotatedBoundingBox);
        }

        /// <summary>
        /// Rotates the unrotated print metafile about the centre of the border rectangle at its
        /// aligned position. The result goes onto a new metafile of the control size, filled with the
        /// back colour. The graphics and matrix are released here, and the caller keeps the
        /// returned metafile in m_oRotatedImage.
        /// </summary>
        private object rotateImage(object p_oImage)
        {
            object oMatrix = graphicEngine.CreateMatrix();

            // Uses the border rectangle that the build just wrote, so the rotation centre and
            // destination match the metafile contents.
            DoublePoint dpPosition = calcImagePosition(m_iAngle % 360);
            double dX = dpPosition.X;
            double dY = dpPosition.Y;

            object oCenter = graphicEngine.CreatePointF(
                (float)(dX + m_rBorderRect.Width / 2),
                (float)(dY + m_rBorderRect.Height / 2));

            // Turns the whole barcode by m_iAngle degrees about the centre of the placed border
            // rectangle, so it rotates in place.
            graphicEngine.RotateMatrixAt(oMatrix, m_iAngle, oCenter);

            // The size is truncated to whole pixels; for example, 150.7 x 80.2 becomes 150 x 80.
            object oMetafile = graphicEngine.CreateMetafile(
                0, 0,
                (int)m_size.Width,
                (int)m_size.Height);

            object bgr_Tmp = graphicEngine.GetImageGraphics(oMetafile);

            graphicEngine.SetSmoothingMode(bgr_Tmp, 2);
            graphicEngine.SetInterpolationMode(bgr_Tmp, 2);

            // The back colour fills the whole metafile before anything else, so it stays
            // unrotated.
            object oBackBrush = graphicEngine.CreateSolidBrush(GetColorFromInternalColor(core.m_tbTextItem.BackColor));

            graphicEngine.FillRectangle(
                bgr_Tmp,
                oBackBrush,
                graphicEngine.CreateRectangleF(0f, 0f, (int)m_size.Width, (int)m_size.Height));

            // The watermark is drawn before the barcode transform is set, so it lies underneath
            // the barcode and uses its own -45 degree rotation.
            if (this.isTrial)
            {
                // draw foreground
                Color trialColor = this.watermark.Color;
                trialColor.A = 150;
                // Measured at 12 points times gdiFontScale to find how far the font must be
                // scaled.
                object textSize = graphicEngine.MeasureText(bgr_Tmp, "Trial Version",
                          graphicEngine.CreateFont((float)(12 * this.gdiFontScale)));

                // max size in percent of the space
                float heightRatio = (float)(m_size.Height / 1.0) / graphicEngine.GetWidth(textSize);
                float widthRatio = (float)(m_size.Width / 1.0) / graphicEngine.GetWidth(textSize); 
                float scale = Math.Min(widthRatio, heightRatio);

                object textMatrix = graphicEngine.CreateMatrix();
                object format = graphicEngine.CreateStringFormat();
                
                graphicEngine.SetAlignmentCenter(format);
                
                // The point is the top centre of the text, moved up by half the scaled text
                // height, so the centred text straddles the control centre.
                object textPosition = graphicEngine.CreatePointF((float)m_size.Width / 2F, ((float)m_size.Height / 2F) - (graphicEngine.GetHeight(textSize)) * scale / 2F);
                object rotationCenter = graphicEngine.CreatePointF((float)m_size.Width / 2F, (float)m_size.Height / 2F);
                
                // Turns the watermark about the control centre so that it runs diagonally upwards.
                graphicEngine.RotateMatrixAt(textMatrix, -45F, rotationCenter);
                graphicEngine.SetTransform(bgr_Tmp, textMatrix);
                graphicEngine.DrawFormattedString(bgr_Tmp, 
                           "Trial Version", 
                           graphicEngine.CreateFont((float)(12 * this.gdiFontScale * scale)),
                           graphicEngine.CreateSolidBrush(trialColor),
                           textPosition,
                           format);

                graphicEngine.DisposeMatrix(textMatrix);
            }

            // Replaces the watermark transform, so the barcode is drawn only with its own
            // rotation.
            graphicEngine.SetTransform(bgr_Tmp, oMatrix);

            // Destination and source have equal sizes, so the border rectangle is copied unscaled
            // from the unrotated metafile to its aligned position.
            object oDestRect = graphicEngine.CreateRectangleF(
                (float)dX,
                (float)dY,
                (float)m_rBorderRect.Width,
                (float)m_rBorderRect.Height);

            object oSourceRect = graphicEngine.CreateRectangleF(
                (float)m_rBorderRect.X,
                (float)m_rBorderRect.Y,
                (float)m_rBorderRect.Width,
                (float)m_rBorderRect.Height);

            graphicEngine.DrawImageWithUnit(bgr_Tmp, p_oImage, oDestRect, oSourceRect);

            graphicEngine.DisposeGraphics(bgr_Tmp);
            graphicEngine.DisposeMatrix(oMatrix);

            return oMetafile;
        }

        /// <summary>
        /// Builds the screen drawing: a transparent rectangle covering the padded box, then bars,
        /// text and MaxiCode shapes as geometry filled with the foreground brush. A DrawingImage
        /// takes its size from the bounds of its drawing, so the transparent rectangle keeps the
        /// quiet zone inside that size. The method also sets m_rBorderRect, m_brForeground and
        /// m_lFontSize.
        /// </summary>
        private ImageSource createDrawingImage(DoubleRect p_dRotatedBoundingBox)
        {
            DrawingGroup dgImage = new DrawingGroup();

            // The left and top offsets are added on both sides; for example, a box at (20, 4) of
            // size 200 x 80 gives a padded size of 240 x 88.
            DoubleSize zeSize = new DoubleSize(
                p_dRotatedBoundingBox.Width +
                2 * p_dRotatedBoundingBox.X,

                p_dRotatedBoundingBox.Height +
                2 * p_dRotatedBoundingBox.Y);

            // The core places the padded box within the image rectangle for the current alignment;
            // both sizes go to it in document units, and the returned offset is converted back to
            // pixels below.
            BoundingBoxOffset bbOffset = core.CalcBoundingBox(
                UnitConverter.ToDocumentUnits(
                    m_dRotatedImageRect.GetSize(),
                    (float)m_dDpiX,
                    (float)m_dDpiY),
                UnitConverter.ToDocumentUnits(
                    zeSize,
                    (float)m_dDpiX,
                    (float)m_dDpiY),
                core.m_tbTextItem.AdditionalTextAlignment);

            GeometryGroup ggBars = new GeometryGroup();
            GeometryGroup ggBorder = new GeometryGroup();

            float fTmpX = UnitConverter.ToPixels(bbOffset.wX, (float)m_dDpiX);
            float fTmpY = UnitConverter.ToPixels(bbOffset.wY, (float)m_dDpiY);

            ggBorder.Children.Add(new RectangleGeometry(new Rect(fTmpX, fTmpY, zeSize.Width, zeSize.Height)));

            // A transparent fill with no pen draws nothing visible, but it sets the bounds of the
            // resulting image.
            GeometryDrawing gdDrawing = new GeometryDrawing(new SolidColorBrush(Colors.Transparent), null, ggBorder);
            dgImage.Children.Add(gdDrawing);

            m_rBorderRect = new Rect(fTmpX, fTmpY, zeSize.Width, zeSize.Height);

            // Text is never drawn for 2D codes here, and EAN13 draws its own strings in the other
            // branch.
            bool hasVisibleText =
                core.m_tbTextItem.ShowText &&
                (!core.m_bsSettings.m_bIs2DBarcode && !(core.m_bsSettings.m_ctType == BarcodeType.EAN13));

            bool hasAdditionalText =
                core.m_tbTextItem.AdditionalText.Length > 0 &&
                (!core.m_bsSettings.m_bIs2DBarcode && !(core.m_bsSettings.m_ctType == BarcodeType.EAN13));

            // Every type but EAN13 lays out its bars and shared text in this branch; EAN13 uses
            // shortened bars and separate strings below.
            if (core.m_bsSettings.m_ctType != BarcodeType.EAN13)
            {
                // The barcode area starts at the aligned offset plus the quiet zone.
                DoubleRect rRect = new DoubleRect(
                    fTmpX + p_dRotatedBoundingBox.X,
                    fTmpY + p_dRotatedBoundingBox.Y,

                    p_dRotatedBoundingBox.Width,
                    p_dRotatedBoundingBox.Height);

                m_brForeground = new SolidColorBrush(GetColorFromInternalColor(core.m_tbTextItem.ForeColor));

                // Text size follows the module width: 8.3 times it, or 1.5 times more for EAN128.
                // For example, a line width of 2 gives 16.6, or 24.9 for EAN128.
                m_lFontSize = core.m_bsSettings.m_ctType == BarcodeType.EAN128 ? m_lLineWidth * 1.5 * 8.3 : m_lLineWidth * 8.3;

                string sText = "";
                if (hasVisibleText)
                    sText = core.m_tbTextItem.DisplayText;

                if (hasAdditionalText)
                {
                    // Adds a separating space only when both parts are non-empty.
                    if (sText.Length > 0 && core.m_tbTextItem.AdditionalText.Length > 0)
                        sText += " ";
                    sText += core.m_tbTextItem.AdditionalText;
                }

                // ftText stays null when there is no text; every later use is guarded by the same
                // two flags.
                FormattedText ftText = (hasVisibleText || hasAdditionalText) ? new FormattedText(
                    sText,
                    CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    new Typeface("Arial"),
                    m_lFontSize,
                    m_brForeground) : null;

                // Shrinks the font one unit at a time until the text fits the padded width and is
                // at most the shorter image side divided by 2.5; for example, a 300 x 100 image
                // limits the text height to 40.
                while ((hasVisibleText || hasAdditionalText) && (
                    ftText.Width > zeSize.Width ||
                    ftText.Height > Math.Min(m_dRotatedImageRect.Height, m_dRotatedImageRect.Width) / 2.5))
                {
                    m_lFontSize--;

                    // The break comes before a new FormattedText is built, so ftText keeps the
                    // last size tried that was not below zero.
                    if (m_lFontSize < 0)
                        break;

                    ftText = new FormattedText(
                        sText,
                        CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight,
                        new Typeface("Arial"),
                        m_lFontSize,
                        m_brForeground);
                }

                // The text height is taken out of the bar height below, so bars and text share the
                // image height.
                double dAdditionalHeight = (!hasVisibleText && !hasAdditionalText) ? 0 :
                    ftText.Height;

                // For 1D codes, one height unit is the remaining height divided by the tallest bar
                // in units; for example, 100 pixels minus 20 of text over 40 units gives 2. For 2D
                // codes, modules are square at the line width.
                double dHeightCode = core.m_bsSettings.m_bIs2DBarcode ? m_lLineWidth : (m_dRotatedImageRect.Height - dAdditionalHeight) / core.m_rcCheckSum.ucMaxBarsHeight;
                // Y positions use this factor, which for 1D codes equals the height unit.
                double dWidthCode = core.m_bsSettings.m_bIs2DBarcode ? m_lLineWidth : dHeightCode;

                double dMaxLineWidth = 0;
                // Text at the top pushes every bar down by the text height.
                double dAdditionalYOffset = (core.m_tbTextItem.TextAlignment == NorvoZo.Barcode.TextAlignment.Top &&
                    (hasVisibleText || hasAdditionalText)) ? ftText.Height : 0;
                
                // Clamps the size after the shrink loop, which can leave it below zero, so later
                // uses get a positive size.
                m_lFontSize = m_lFontSize > 0 ? m_lFontSize : 0.1;

                if (core.m_bsSettings.m_ctType != BarcodeType.MaxiCode)
                {
                    // Each bar's module x and width are scaled by the line width and its y and
                    // height by the code factors; a height of zero or less becomes 1 pixel so the
                    // bar stays visible.
                    foreach (BarInfo bioTmp in core.m_rcCheckSum.m_arlCodeBarsWidth)
                    {
                        // Holds the left edge here and the right edge after the width is added
                        // below; after the loop it is the right edge of the last bar in the list,
                        // which centres the text.
                        dMaxLineWidth = rRect.X + bioTmp.wX * m_lLineWidth;

                        double dHeightBar = bioTmp.wHeight * dHeightCode;
                        dHeightBar = dHeightBar > 0 ? dHeightBar : 1;

                        ggBars.Children.Add(new RectangleGeometry(new Rect(
                                dMaxLineWidth,
                                dAdditionalYOffset + rRect.Y + bioTmp.wY * dWidthCode,

                                bioTmp.wWidth * m_lLineWidth,
                                dHeightBar)));

                        dMaxLineWidth += bioTmp.wWidth * m_lLineWidth;
                    }

                    if (hasVisibleText || hasAdditionalText)
                    {
                        // Bottom alignment puts the text just below the tallest bar; any other
                        // alignment puts it at y 0.
                        double dAdditionalY = core.m_tbTextItem.TextAlignment ==
                            NorvoZo.Barcode.TextAlignment.Bottom ? core.m_rcCheckSum.ucMaxBarsHeight * dHeightCode : 0;

                        // With centre alignment, the x of the origin point becomes the middle of
                        // the text.
                        ftText.TextAlignment = System.Windows.TextAlignment.Center;

                        ggBars.Children.Add(ftText.BuildGeometry(new Point(
                                rRect.X + (dMaxLineWidth - rRect.X) / 2,
                                dAdditionalY)));
                    }
                }
                else
                {
                    // MaxiCode: the rings become separate drawings stroked with a pen of line
                    // width times iWidth and a transparent fill, while the module shapes join
                    // ggBars and get filled.
                    foreach (FIMData d in core.m_rcCheckSum.m_arlFIMData)
                    {
                        EllipseGeometry egEllipse = new EllipseGeometry(new Rect(
                                    rRect.X + d.dRect.X * m_lLineWidth,
                                    rRect.Y + d.dRect.Y * dWidthCode,

                                    d.dRect.Width * m_lLineWidth,
                                    d.dRect.Height * dHeightCode));

                        GeometryGroup ggEllipse = new GeometryGroup();
                        ggEllipse.Children.Add(egEllipse);

                        GeometryDrawing gdEllipse = new GeometryDrawing(
                            new SolidColorBrush(Colors.Transparent),
                            new Pen(m_brForeground, m_lLineWidth * d.iWidth),
                            ggEllipse);

                        dgImage.Children.Add(gdEllipse);
                    }

                    foreach (FimDataLineContainer fimLineDat in core.m_rcCheckSum.m_arlLinesArcsFIM)
                    {
                        PathSegmentCollection pscSegments = new PathSegmentCollection();

                        // Segments begin at point 1 because point 0 is the figure start; they are
                        // not stroked, and the closed figure is filled only.
                        for (int i = 1; i < fimLineDat.arrPoints.Length; i++)
                            pscSegments.Add(new LineSegment(new Point(
                                        rRect.X + fimLineDat.arrPoints[i].X * m_lLineWidth,
                                        rRect.Y + fimLineDat.arrPoints[i].Y * dWidthCode), false));

                        PathFigure pfFigure = new PathFigure(new Point(
                                        rRect.X + fimLineDat.arrPoints[0].X * m_lLineWidth,
                                        rRect.Y + fimLineDat.arrPoints[0].Y * dWidthCode),
                                        pscSegments,
                                        true);

                        ggBars.Children.Add(new PathGeometry(new PathFigure[] { pfFigure }));
                    }
                }

                // Bars, text geometry and MaxiCode shapes share one foreground fill.
                gdDrawing = new GeometryDrawing(m_brForeground, null, ggBars);
                dgImage.Children.Add(gdDrawing);
            }
            else
            {
                DoubleRect rRect = new DoubleRect(
                    fTmpX + p_dRotatedBoundingBox.X,
                    fTmpY + p_dRotatedBoundingBox.Y,

                    p_dRotatedBoundingBox.Width,
                    p_dRotatedBoundingBox.Height);

                m_brForeground = new SolidColorBrush(GetColorFromInternalColor(core.m_tbTextItem.ForeColor));

                // Nine module widths of space are kept below the shorter bars for the digits.
                double dTextSpace = m_lLineWidth * 9;

                // EAN13 uses the full image height, because its digits sit beside the full-height
                // bars instead of under them.
                double dHeightCode = m_dRotatedImageRect.Height / core.m_rcCheckSum.ucMaxBarsHeight;
                double dLastY = 0;

                // EAN13 text is not shrunk to fit; its size comes only from the line width.
                m_lFontSize = m_lLineWidth * 8.3;
                m_lFontSize = m_lFontSize > 0 ? m_lFontSize : 0.1;

                double dYPos = 0;

                foreach (BarInfo item in core.m_rcCheckSum.m_arlCodeBarsWidth)
                {
                    // A bar shorter than the tallest loses dTextSpace, and its bottom becomes the
                    // text y. For example, 100 pixels and 50 units give 2 per unit; a line width
                    // of 2 gives 18 pixels of space, so short bars are 82 high, full bars 100, and
                    // text starts at 82.
                    if (item.wHeight != core.m_rcCheckSum.ucMaxBarsHeight)
                        dLastY = dYPos = core.m_rcCheckSum.ucMaxBarsHeight * dHeightCode - dTextSpace;
                    else
                        dYPos = core.m_rcCheckSum.ucMaxBarsHeight * dHeightCode;

                    // Keeps each bar at least 1 pixel high.
                    dYPos = dYPos > 0 ? dYPos : 1;

                    ggBars.Children.Add(new RectangleGeometry(new Rect(
                            rRect.X +
                            item.wX * m_lLineWidth,

                            rRect.Y +
                            item.wY * dHeightCode,

                            item.wWidth * m_lLineWidth,
                            dYPos)));
                }

                if (core.m_tbTextItem.ShowText)
                {
                    // Each string is centred on its module position from the core, at the y left
                    // free under the shorter bars.
                    foreach (BarcodeTextInfo tif in core.m_rcCheckSum.m_arlStrings)
                    {
                        FormattedText ftText = new FormattedText(
                            tif.sString,
                            CultureInfo.CurrentCulture,
                            FlowDirection.LeftToRight,
                            new Typeface("Arial"),
                            m_lFontSize,
                            m_brForeground);

                        ftText.TextAlignment = System.Windows.TextAlignment.Center;

                        ggBars.Children.Add(ftText.BuildGeometry(new Point(
                                        rRect.X +
                                        tif.wPosition.wX * m_lLineWidth,

                                        dLastY)));
                    }
                }

                gdDrawing = new GeometryDrawing(m_brForeground, null, ggBars);
                dgImage.Children.Add(gdDrawing);
            }

            return new DrawingImage(dgImage);
        }

        /// <summary>
        /// System.Drawing counterpart of createDrawingImage, for printing and export. The metafile
        /// has the size of m_dRotatedImageRect, and rotateImage later places it within the control
        /// size. The engine is created on the first call from the graphics passed in, then reused.
        /// </summary>
        private object drawBarcodeToImage(object p_goGraphics, DoubleRect p_dRotatedBoundingBox)
        {
            if (graphicEngine == null)
                graphicEngine = new GraphicsBridge(p_goGraphics);
            
            DoubleSize zeSize = new DoubleSize(
                p_dRotatedBoundingBox.Width +
                2 * p_dRotatedBoundingBox.X,
                
                p_dRotatedBoundingBox.Height +
                2 * p_dRotatedBoundingBox.Y);
            
            // The metafile takes the unrotated image size, truncated to whole pixels.
            object oMetafile = graphicEngine.CreateMetafile(
                0, 0,
                (int)m_dRotatedImageRect.Width,
                (int)m_dRotatedImageRect.Height);

            object bgr_Tmp = graphicEngine.GetImageGraphics(oMetafile);

            graphicEngine.SetSmoothingMode(bgr_Tmp, 2);

            if(!core.m_bsSettings.m_bIs2DBarcode)
                graphicEngine.SetInterpolationMode(
                    bgr_Tmp, 
                    4);

            // Same placement call as the screen path, so both paths place the box identically.
            BoundingBoxOffset bbOffset = core.CalcBoundingBox(
                UnitConverter.ToDocumentUnits(
                    m_dRotatedImageRect.GetSize(),
                    (float)m_dDpiX,
                    (float)m_dDpiY),
                UnitConverter.ToDocumentUnits(
                    zeSize,
                    (float)m_dDpiX,
                    (float)m_dDpiY),
                core.m_tbTextItem.AdditionalTextAlignment);

            float fTmpX = UnitConverter.ToPixels(bbOffset.wX, (float)m_dDpiX);
            float fTmpY = UnitConverter.ToPixels(bbOffset.wY, (float)m_dDpiY);

            // Overwrites the shared border rectangle; rotateImage reads this value right after.
            m_rBorderRect = new Rect(fTmpX, fTmpY, zeSize.Width, zeSize.Height);

            // The engine returns the brush as an object; the MaxiCode branch below casts it to a
            // System.Drawing SolidBrush.
            object oBrush = graphicEngine.CreateSolidBrush(GetColorFromInternalColor(core.m_tbTextItem.ForeColor));

            bool hasVisibleText =
                core.m_tbTextItem.ShowText &&
                (!core.m_bsSettings.m_bIs2DBarcode && !(core.m_bsSettings.m_ctType == BarcodeType.EAN13));

            if (core.m_bsSettings.m_ctType != BarcodeType.EAN13)
            {
                DoubleRect rRect = new DoubleRect(
                    fTmpX + p_dRotatedBoundingBox.X,
                    fTmpY + p_dRotatedBoundingBox.Y,

                    p_dRotatedBoundingBox.Width,
                    p_dRotatedBoundingBox.Height);

                // Converts the pixel size to points at the X DPI. For example, a line width of 2
                // gives 16.6 pixels, which is 12.45 points at 96 DPI or 8.3 at 144 DPI.
                float fFontSize = core.m_bsSettings.m_ctType == BarcodeType.EAN128 ?
                    (float)(m_lLineWidth * 1.5 * 8.3f * 72 / m_dDpiX) :
                    (float)(m_lLineWidth * 8.3f * 72 / m_dDpiX);

                object oFont = graphicEngine.CreateFont(fFontSize);
                // Only DisplayText is measured and drawn on this path; AdditionalText does not
                // appear in the print image.
                object oTextSize = graphicEngine.MeasureText(bgr_Tmp, core.m_tbTextItem.DisplayText, oFont);

                if (hasVisibleText)
                {
                    // Same shrink rule as the screen path: the padded width, and at most the
                    // shorter image side over 2.5 for the height.
                    while (graphicEngine.GetWidth(oTextSize) > zeSize.Width ||
                        graphicEngine.GetHeight(oTextSize) > Math.Min(m_dRotatedImageRect.Height, m_dRotatedImageRect.Width) / 2.5)
                    {
                        fFontSize--;

                        if (fFontSize < 0)
                            break;

                        oFont = graphicEngine.CreateFont(fFontSize);
                        oTextSize = graphicEngine.MeasureText(bgr_Tmp, core.m_tbTextItem.DisplayText, oFont);
                    }
                }

                float fTextHeight = !hasVisibleText ? 0 : graphicEngine.GetHeight(oTextSize);

                // As on the screen path, the text height is taken out before the height unit is
                // worked out.
                double dHeightCode = core.m_bsSettings.m_bIs2DBarcode ? m_lLineWidth : (m_dRotatedImageRect.Height - fTextHeight) / core.m_rcCheckSum.ucMaxBarsHeight;
                double dWidthCode = core.m_bsSettings.m_bIs2DBarcode ? m_lLineWidth : dHeightCode;

                double dMaxLineWidth = 0;
                // Top text moves the bars down by its height.
                float fTextOffset = core.m_tbTextItem.TextAlignment == NorvoZo.Barcode.TextAlignment.Top &&
                    hasVisibleText ? graphicEngine.GetHeight(oTextSize) : 0;

                if (core.m_bsSettings.m_ctType != BarcodeType.MaxiCode)
                {
                    foreach (BarInfo bioTmp in core.m_rcCheckSum.m_arlCodeBarsWidth)
                    {
                        dMaxLineWidth = rRect.X + bioTmp.wX * m_lLineWidth;

                        object oRect = graphicEngine.CreateRectangleF(
                                (float)dMaxLineWidth,
                                (float)(fTextOffset + rRect.Y + bioTmp.wY * dWidthCode),

                                (float)(bioTmp.wWidth * m_lLineWidth),
                                (float)(bioTmp.wHeight * dHeightCode));

                        graphicEngine.FillRectangle(
                            bgr_Tmp,
                            oBrush,
                            oRect);

                        dMaxLineWidth += bioTmp.wWidth * m_lLineWidth;
                    }

                    if (hasVisibleText)
                    {
                        object sfTmp = graphicEngine.CreateStringFormat();
                        graphicEngine.SetAlignmentCenter(sfTmp);

                        // Bottom text goes just below the tallest bar; otherwise it starts at y 0.
                        double dTextY = core.m_tbTextItem.TextAlignment ==
                            NorvoZo.Barcode.TextAlignment.Bottom ? core.m_rcCheckSum.ucMaxBarsHeight * dHeightCode : 0;

                        // With centred string format, this point is the middle of the text above
                        // the bars.
                        object oPoint = graphicEngine.CreatePointF(
                                (float)(rRect.X + (dMaxLineWidth - rRect.X) / 2),
                                (float)dTextY);

                        graphicEngine.DrawFormattedString(
                              bgr_Tmp,
                              core.m_tbTextItem.DisplayText,
                              oFont,
                              oBrush,
                              oPoint,
                              sfTmp);
                    }
                }
                else
                {
                    foreach (FIMData d in core.m_rcCheckSum.m_arlFIMData)
                    {
                        // The pen is built directly from System.Drawing; a cast that fails here
                        // throws, and PrintPaint turns that into its ArgumentException.
                        graphicEngine.DrawEllipse(
                                bgr_Tmp,
                                new Gdi.Pen((Gdi.SolidBrush)oBrush, (float)(m_lLineWidth * d.iWidth)),
                                graphicEngine.CreateRectangleF(
                                    (float)(rRect.X + d.dRect.X * m_lLineWidth),
                                    (float)(rRect.Y + d.dRect.Y * dWidthCode),

                                    (float)(d.dRect.Width * m_lLineWidth),
                                    (float)(d.dRect.Height * dHeightCode)));
                    }

                    foreach (FimDataLineContainer fimLineDat in core.m_rcCheckSum.m_arlLinesArcsFIM)
                    {
                        // MaxiCode module shapes are filled on the System.Drawing graphics
                        // directly, with alternate fill mode.
                        Gdi.PointF[] arrPoints = new Gdi.PointF[fimLineDat.arrPoints.Length];

                        for (int i = 0; i < arrPoints.Length; i++)
                            arrPoints[i] = (Gdi.PointF)graphicEngine.CreatePointF(
                                        (float)(rRect.X + fimLineDat.arrPoints[i].X * m_lLineWidth),
                                        (float)(rRect.Y + fimLineDat.arrPoints[i].Y * dWidthCode));

                        ((Gdi.Graphics)bgr_Tmp).FillPolygon(
                                (Gdi.SolidBrush)oBrush,
                                arrPoints,
                                Gdi.Drawing2D.FillMode.Alternate);
                    }
                }
            }
            else
            {
                DoubleRect rRect = new DoubleRect(
                    fTmpX + p_dRotatedBoundingBox.X,
                    fTmpY + p_dRotatedBoundingBox.Y,

                    p_dRotatedBoundingBox.Width,
                    p_dRotatedBoundingBox.Height);

                // EAN13 print layout mirrors the screen branch: bars shorter than the tallest lose
                // nine module widths for the digits.
                double dTextSpace = m_lLineWidth * 9;

                double dHeightCode = m_dRotatedImageRect.Height / core.m_rcCheckSum.ucMaxBarsHeight;
                double dLastY = 0;
                double dYPos = 0;

                foreach (BarInfo item in core.m_rcCheckSum.m_arlCodeBarsWidth)
                {
                    if (item.wHeight != core.m_rcCheckSum.ucMaxBarsHeight)
                        dLastY = dYPos = core.m_rcCheckSum.ucMaxBarsHeight * dHeightCode - dTextSpace;
                    else
                        dYPos = core.m_rcCheckSum.ucMaxBarsHeight * dHeightCode;

                    object oRect = graphicEngine.CreateRectangleF(
                            (float)(rRect.X +
                            item.wX * m_lLineWidth),

                            (float)(rRect.Y +
                            item.wY * dHeightCode),

                            (float)(item.wWidth * m_lLineWidth),
                            (float)dYPos);

                    graphicEngine.FillRectangle(
                       bgr_Tmp,
                       oBrush,
                       oRect);
                }

                if (core.m_tbTextItem.ShowText)
                {
                    object sfTmp = graphicEngine.CreateStringFormat();
                    graphicEngine.SetAlignmentCenter(sfTmp);

                    // Converts the font size from the last screen build to points at the X DPI.
                    object oFont = graphicEngine.CreateFont((float)(m_lFontSize * 72 / m_dDpiX));
                    
                    foreach (BarcodeTextInfo tif in core.m_rcCheckSum.m_arlStrings)
                    {
                        object oPoint = graphicEngine.CreatePointF(
                                        (float)(rRect.X +
                                        tif.wPosition.wX * m_lLineWidth),

                                        (float)dLastY);

                        graphicEngine.DrawFormattedString(
                              bgr_Tmp,
                              tif.sString,
                              oFont,
                              oBrush,
                              oPoint,
                              sfTmp);
                    }
                }
            }
            // Only the graphics is released; the metafile belongs to the caller.
            graphicEngine.DisposeGraphics(bgr_Tmp);
            
            return oMetafile;
        }

        /// <summary>
        /// Finds the top-left point where the unrotated border rectangle must be drawn so that its
        /// rotated box sits at the chosen alignment. Angles from 90 up to 270 are mirrored to 180
        /// minus the angle, for example 120 to 60. The sums give the rotated half-extents, and
        /// their excess over the unrotated halves is the offset. For example, 200 x 100 at 90
        /// degrees gives (-50, 50); rotating about its centre (50, 100) then spans (0, 0) to (100,
        /// 200).
        /// </summary>
        private DoublePoint calcImagePosition(double p_dblAngle)
        {
            double dHalfHeight = m_rBorderRect.Height / 2;
            double dHalfWidth = m_rBorderRect.Width / 2;

            p_dblAngle = p_dblAngle >= 90 && p_dblAngle < 270 ? 90 - (p_dblAngle - 90) : p_dblAngle;

            // cos times the half-side, and the square-root terms below giving the half-side times
            // |sin|, together make half the rotated box's width and height.
            double dHypotenuseX1 = Math.Cos(p_dblAngle * System.Math.PI / 180) * dHalfWidth;
            double dHypotenuseY1 = Math.Cos(p_dblAngle * System.Math.PI / 180) * dHalfHeight;

            double dRadiusX1 = Math.Sqrt(dHalfWidth * dHalfWidth - dHypotenuseX1 * dHypotenuseX1);
            double dRadiusY1 = Math.Sqrt(dHalfHeight * dHalfHeight - dHypotenuseY1 * dHypotenuseY1);

            double dY1 = dRadiusX1 + dHypotenuseY1;
            double dX1 = dRadiusY1 + dHypotenuseX1;

            double dHelpX1 = dX1 - dHalfWidth;
            double dhelpY1 = dY1 - dHalfHeight;

            // The centre and right columns and the middle and bottom rows replace the computed
            // offset using the control size, the image rectangle and the border offset; for
            // example, MiddleCenter on a 300-wide control with a 200-wide rectangle and border X
            // 10 gives x 60. TopLeft keeps the computed offset.
            switch (core.m_tbTextItem.AdditionalTextAlignment)
            {
                case Alignment.TopCenter:
                    dHelpX1 = m_size.Width / 2 - m_dRotatedImageRect.Width / 2 + m_rBorderRect.X;
                    break;

                case Alignment.TopRight:
                    dHelpX1 = m_size.Width - m_dRotatedImageRect.Width - dHelpX1 + m_rBorderRect.X;
                    break;

                case Alignment.MiddleLeft:
                    dhelpY1 = m_size.Height / 2 - m_dRotatedImageRect.Height / 2 + m_rBorderRect.Y;
                    break;

                case Alignment.MiddleCenter:
                    dHelpX1 = m_size.Width / 2 - m_dRotatedImageRect.Width / 2 + m_rBorderRect.X;
                    dhelpY1 = m_size.Height / 2 - m_dRotatedImageRect.Height / 2 + m_rBorderRect.Y;
                    break;

                case Alignment.MiddleRight:
                    dHelpX1 = m_size.Width - m_dRotatedImageRect.Width - dHelpX1 + m_rBorderRect.X;
                    dhelpY1 = m_size.Height / 2 - m_dRotatedImageRect.Height / 2 + m_rBorderRect.Y;
                    break;

                case Alignment.BottomLeft:
                    dhelpY1 = m_size.Height - m_dRotatedImageRect.Height - dhelpY1 + m_rBorderRect.Y;
                    break;

                case Alignment.BottomCenter:
                    dHelpX1 = m_size.Width / 2 - m_dRotatedImageRect.Width / 2 + m_rBorderRect.X;
                    dhelpY1 = m_size.Height - m_dRotatedImageRect.Height - dhelpY1 + m_rBorderRect.Y;
                    break;

                case Alignment.BottomRight:
                    dHelpX1 = m_size.Width - m_dRotatedImageRect.Width - dHelpX1 + m_rBorderRect.X;
                    dhelpY1 = m_size.Height - m_dRotatedImageRect.Height - dhelpY1 + m_rBorderRect.Y;
                    break;

                case Alignment.TopLeft:
                    break;
            }

            return new DoublePoint(dHelpX1, dhelpY1);
        }

        /// <summary>
        /// Same mirroring and half-extent steps as calcImagePosition, for the screen path; the
        /// alignment cases use the size of the drawing image, which already includes the border
        /// offset, so no border offset is added.
        /// </summary>
        private DoublePoint calcImageSourcePosition(double p_dblAngle)
        {
            double dHalfHeight = m_rBorderRect.Height / 2;
            double dHalfWidth = m_rBorderRect.Width / 2;

            p_dblAngle = p_dblAngle >= 90 && p_dblAngle < 270 ? 90 - (p_dblAngle - 90) : p_dblAngle;

            double dHypotenuseX1 = Math.Cos(p_dblAngle * System.Math.PI / 180) * dHalfWidth;
            double dHypotenuseY1 = Math.Cos(p_dblAngle * System.Math.PI / 180) * dHalfHeight;

            double dRadiusX1 = Math.Sqrt(dHalfWidth * dHalfWidth - dHypotenuseX1 * dHypotenuseX1);
            double dRadiusY1 = Math.Sqrt(dHalfHeight * dHalfHeight - dHypotenuseY1 * dHypotenuseY1);

            double dY1 = dRadiusX1 + dHypotenuseY1;
            double dX1 = dRadiusY1 + dHypotenuseX1;

            double dHelpX1 = dX1 - dHalfWidth;
            double dhelpY1 = dY1 - dHalfHeight;

            switch (core.m_tbTextItem.AdditionalTextAlignment)
            {
                case Alignment.TopCenter:
                    // m_imgSource must already be built, so this method depends on a prior
                    // UpdateImage.
                    dHelpX1 = m_size.Width / 2 - m_imgSource.Width / 2;
                    break;

                case Alignment.TopRight:
                    dHelpX1 = m_size.Width - m_imgSource.Width - dHelpX1;
                    break;

                case Alignment.MiddleLeft:
                    dhelpY1 = m_size.Height / 2 - m_imgSource.Height / 2;
                    break;

                case Alignment.MiddleCenter:
                    dHelpX1 = m_size.Width / 2 - m_imgSource.Width / 2;
                    dhelpY1 = m_size.Height / 2 - m_imgSource.Height / 2;
                    break;

                case Alignment.MiddleRight:
                    dHelpX1 = m_size.Width - m_imgSource.Width - dHelpX1;
                    dhelpY1 = m_size.Height / 2 - m_imgSource.Height / 2;
                    break;

                case Alignment.BottomLeft:
                    dhelpY1 = m_size.Height - m_imgSource.Height - dhelpY1;
                    break;

                case Alignment.BottomCenter:
                    dHelpX1 = m_size.Width / 2 - m_imgSource.Width / 2;
                    dhelpY1 = m_size.Height - m_imgSource.Height - dhelpY1;
                    break;

                case Alignment.BottomRight:
                    dHelpX1 = m_size.Width - m_imgSource.Width - dHelpX1;
                    dhelpY1 = m_size.Height - m_imgSource.Height - dhelpY1;
                    break;

                case Alignment.TopLeft:
                    break;
            }

            return new DoublePoint(dHelpX1, dhelpY1);
        }

        /// <summary>
        /// Paints the back colour over the whole control, then draws the image rotated about its
        /// own centre at the aligned position, both scaled by the stretch factors. The rotation is
        /// pushed after the fill, so the background stays unrotated, and popped after the image.
        /// </summary>
        private DrawingContext PaintF(DrawingContext p_dcContext, ImageSource p_imgSource, double p_dStretchX, double p_dStretchY)
        {
            // The aligned offset and the border size are both scaled by the stretch factors, so a
            // stretched print keeps the same layout.
            DoublePoint dpPosition = calcImageSourcePosition(m_iAngle % 360);
            double dX = dpPosition.X * p_dStretchX;
            double dY = dpPosition.Y * p_dStretchY;

            Point ptCenter = new Point(
                dX + m_rBorderRect.Width * p_dStretchX / 2,
                dY + m_rBorderRect.Height * p_dStretchY / 2);

            // Fills the whole stretched control with the back colour before any transform is
            // pushed.
            p_dcContext.DrawRectangle(
                new SolidColorBrush(GetColorFromInternalColor(core.m_tbTextItem.BackColor)),
                null,
                new Rect(0, 0, m_size.Width * p_dStretchX, m_size.Height * p_dStretchY));

            if (this.isTrial)
            {
                // draw foreground
                Color trialColor = this.watermark.Color;
                trialColor.A = 150;

                // Measured at the base size so that the scale below can be applied to it.
                FormattedText trialText = new FormattedText(
                    "Trial Version", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    new Typeface("Arial"), this.trialFontSize, new SolidColorBrush(trialColor));
                trialText.SetFontWeight(FontWeights.Bold);

                // Both ratios divide a control side, enlarged by 1/0.995, by the text width at the
                // base size. For example, bold text 6 wide on a 300 x 150 control gives about 25.1
                // and 50.3, and scale 25.1 makes the text about 151 wide.
                double heightRatio = m_size.Height / 0.995 / trialText.Width;
                double widthRatio = m_size.Width / 0.995 / trialText.Width;
                double scale = Math.Min(widthRatio, heightRatio);

                Point textPosition = new Point(m_size.Width / 2.0,
                    (m_size.Height / 2.0) - (trialText.Height) * scale / 2.0);

                Point rotationCenter = new Point(m_size.Width / 2.0,
                    m_size.Height / 2.0);

                // A control with no area gives scale 0, and then the watermark is skipped.
                if (scale > 0)
                {
                    trialText = new FormattedText("Trial Version", CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight, new Typeface("Arial"), this.trialFontSize * scale,
                        new SolidColorBrush(trialColor));

                    trialText.TextAlignment = System.Windows.TextAlignment.Center;
                    trialText.SetFontWeight(FontWeights.Bold);
                    p_dcContext.PushTransform(
                        new RotateTransform(-45, rotationCenter.X, rotationCenter.Y));
                    p_dcContext.DrawText(trialText, textPosition);
                    // Popping the -45 rotation leaves the barcode below rotated only by its own angle.
                    p_dcContext.Pop();
                }
            }

            // Rotates about the centre of the placed border rectangle, so the barcode turns in
            // place by m_iAngle degrees.
            p_dcContext.PushTransform(new RotateTransform(m_iAngle, ptCenter.X, ptCenter.Y));

            // The image is stretched into a rectangle of the border size, so the barcode is drawn
            // at the border rectangle's size.
            p_dcContext.DrawImage(p_imgSource, new Rect((float)dX, (float)dY, m_rBorderRect.Width * p_dStretchX, m_rBorderRect.Height * p_dStretchY));
            p_dcContext.Pop();

            return p_dcContext;
        }

        /// <summary>
        /// Berechnet das minimale Rechteck, in dem der gedrehte Barcode +
        /// QZ liegt
        /// </summary>
        /// <returns>Rectangle</returns>
        private DoubleRect calcRotatedBarcodeBoundingBox()
        {
            // Quiet-zone modules times the line width give the offset; for example, 10 left and 2
            // top modules at width 2 give (20, 4), and a 100-module code is 200 wide.
            double dTmpLeft = core.m_bsSettings.m_qzQuietZone.ucBarsLeft * m_lLineWidth;
			double dTmpTop = core.m_bsSettings.m_qzQuietZone.ucBarsTop * m_lLineWidth;
			double dMaxBarWidth = core.m_rcCheckSum.ucMaxBarsWidth * m_lLineWidth;

            // Stacked and MaxiCode types use their row count for the height, other 2D codes are
            // square, and 1D codes fill the whole image height.
            double dNewHeight = core.m_bsSettings.m_ctType == BarcodeType.PDF417 ||
                                core.m_bsSettings.m_ctType == BarcodeType.MicroPDF417 ||
                                core.m_bsSettings.m_ctType == BarcodeType.MaxiCode ? (core.m_rcCheckSum.ucMaxBarsHeight * m_lLineWidth) : 
                                    core.m_bsSettings.m_bIs2DBarcode ? dMaxBarWidth : m_dRotatedImageRect.Height;

            return new DoubleRect(dTmpLeft, dTmpTop, dMaxBarWidth, dNewHeight);
        }

        /// <summary>
        /// Returns the largest unrotated rectangle, with the aspect ratio of the control or of the
        /// shorter-side square for 2D codes, whose box rotated by the angle still fits. For
        /// example, a 1D code in 200 x 100 gives 200 x 100 at 0 degrees and about 94.3 x 47.1 at
        /// 45.
        /// </summary>
        private DoubleRect calcRotatedImageRectangle(float p_fAngle)
        {
            double dShortSide = Math.Min(m_size.Width, m_size.Height);

            DoubleSize sf = core.m_bsSettings.m_bIs2DBarcode ?
                new DoubleSize(dShortSide, dShortSide) :
                new DoubleSize(m_size.Width, m_size.Height);

            // Längere Seite der BBox
            double dblAxLength = sf.Width >= sf.Height ? sf.Width : sf.Height;

            // Kürzere Seite der BBox
            double dblBxLength = sf.Width >= sf.Height ? sf.Height : sf.Width;

            // Normalisieren von dRotationAngle auf [0° - 90°]
            double dRotationAngle = p_fAngle % 360f;
            // Negative angles are moved into 0 to 360, for example -30 to 330.
            dRotationAngle = dRotationAngle < 0 ? 360 - Math.Abs(dRotationAngle) : dRotationAngle;

            // Folds the angle into 0 to 90, which gives the same box extents; for example, 300
            // becomes 60, 200 becomes 20 and 120 becomes 60.
            dRotationAngle = dRotationAngle >= 270 ? 90 -
                (dRotationAngle - 270) : dRotationAngle >= 180 ?
                dRotationAngle - 180 : dRotationAngle >= 90 ?
                90 - (dRotationAngle - 90) : dRotationAngle;

            if ((core.m_bsSettings.m_ctType == BarcodeType.PDF417) ||
                (core.m_bsSettings.m_ctType == BarcodeType.MicroPDF417) ||
                (core.m_bsSettings.m_ctType == BarcodeType.MaxiCode))
            {
                // Stacked and MaxiCode types fit by the code's own aspect ratio instead of the
                // control's.
                sf = calcBarcodeRectangle(m_size.Width, m_size.Height, dRotationAngle);
                
                return new DoubleRect(0, 0, sf.Width, sf.Height);
            }

            // theta is the angle of the rectangle's diagonal. dC is sized so that the rotated
            // height equals the short side, and the sin and cos of theta split dC into the two
            // sides; at 0 degrees, 200 x 100 gives theta 26.57, dC 223.6 and sides 200 and 100.
            double dTheta = Math.Atan(dblBxLength / dblAxLength) * 180 / Math.PI;

            double dPhi = 90 - (dRotationAngle + dTheta);

            double dC = dblBxLength / Math.Cos(dPhi * Math.PI / 180);

            double dX = Math.Sin(dTheta * Math.PI / 180) * dC;

            double dblRy = Math.Cos(dTheta * Math.PI / 180) * dC;

            // The long side goes along the control's longer axis, as in the source size.
            DoubleRect rRect = sf.Width >= sf.Height ?
                new DoubleRect(0, 0, (float)dblRy, (float)dX) :
                new DoubleRect(0, 0, (float)dX, (float)dblRy);

            return rRect;
        }

        /// <summary>
        /// Fits a rectangle with the code's module aspect ratio, quiet zones included, so its
        /// rotated height equals the available height, then shrinks it evenly if the rotated width
        /// is too large. For example, 24 x 10 modules in 300 x 100 at 0 degrees gives 240 x 100;
        /// with a width of 200 it becomes 200 x 83.3.
        /// </summary>
        private DoubleSize calcBarcodeRectangle(double p_dWidth, double p_dHeight, double p_dAngle)
        {
            double dTheta = Math.Atan(
                (double)(core.m_tbTextItem.CodeHeight.Value +
                    core.m_bsSettings.m_qzQuietZone.ucBarsTop +
                    core.m_bsSettings.m_qzQuietZone.ucBarsBottom) /
                (double)(core.m_tbTextItem.CodeWidth +
                    core.m_bsSettings.m_qzQuietZone.ucBarsLeft +
                    core.m_bsSettings.m_qzQuietZone.ucBarsRight)) * 180 / Math.PI;

            double dPhi = 90 - (p_dAngle + dTheta);

            double dC = p_dHeight / Math.Cos(dPhi * Math.PI / 180);

            // The rotated width is dC times cos(angle minus theta), the horizontal extent of the
            // turned rectangle; the vertical extent equals p_dHeight by construction.
            double dRotatedWidth = Math.Cos((p_dAngle - dTheta) * Math.PI / 180) * dC;

            double dY = Math.Sin(dTheta * Math.PI / 180) * dC;
            double dX = Math.Cos(dTheta * Math.PI / 180) * dC;

            if (dRotatedWidth > p_dWidth)
            {
                double dScale = p_dWidth / dRotatedWidth;
                dY *= dScale;
                dX *= dScale;
            }

            return new DoubleSize(dX, dY);
        }

        /// <summary>
        /// The image width divided by the code width plus the left and right quiet zones, all
        /// converted at the X DPI; the result is the width of one module.
        /// </summary>
        private float calcLineWidth()
        {
            float fQZWidth = UnitConverter.ToDocumentUnits(
                core.m_bsSettings.m_qzQuietZone.ucBarsLeft + core.m_bsSettings.m_qzQuietZone.ucBarsRight,
                (float)m_dDpiX);

            return UnitConverter.ToDocumentUnits((float)m_dRotatedImageRect.GetSize().Width, (float)m_dDpiX) /
                (UnitConverter.ToDocumentUnits(core.m_tbTextItem.CodeWidth, (float)m_dDpiX) + fQZWidth);
        }

        /// <summary>
        /// Module width for 2D codes: stacked and MaxiCode types fit the width only, and other
        /// types take the smaller of the width and height fits, so the modules stay within both
        /// sides.
        /// </summary>
        private float calcLineWidth2DCodes()
        {
            float fQZWidth = UnitConverter.ToDocumentUnits(
                core.m_bsSettings.m_qzQuietZone.ucBarsLeft + core.m_bsSettings.m_qzQuietZone.ucBarsRight,
                (float)m_dDpiX);

            float fQZHeight = UnitConverter.ToDocumentUnits(
                core.m_bsSettings.m_qzQuietZone.ucBarsTop + core.m_bsSettings.m_qzQuietZone.ucBarsBottom,
                (float)m_dDpiY);

            if ((core.m_bsSettings.m_ctType == BarcodeType.PDF417) ||
                (core.m_bsSettings.m_ctType == BarcodeType.MicroPDF417) ||
                (core.m_bsSettings.m_ctType == BarcodeType.MaxiCode))
                return UnitConverter.ToDocumentUnits((float)m_dRotatedImageRect.Width, (float)m_dDpiX) /
                    (UnitConverter.ToDocumentUnits(core.m_tbTextItem.CodeWidth, (float)m_dDpiX) + fQZWidth);

            float fLineWidthX = UnitConverter.ToDocumentUnits((float)m_dRotatedImageRect.Width, (float)m_dDpiX) /
                (UnitConverter.ToDocumentUnits(core.m_tbTextItem.CodeWidth, (float)m_dDpiX) + fQZWidth);

            // The height fit divides the image height by CodeWidth plus the top and bottom quiet
            // zones, converted at the Y DPI.
            float fLineWidthY = UnitConverter.ToDocumentUnits((float)m_dRotatedImageRect.Height, (float)m_dDpiY) /
                (UnitConverter.ToDocumentUnits(core.m_tbTextItem.CodeWidth, (float)m_dDpiY) + fQZHeight);

            return Math.Min(fLineWidthX, fLineWidthY);
        }

        /// <summary>
        /// Leaves the last DPI unchanged when the control is not connected to a presentation
        /// source.
        /// </summary>
        private void CheckDPI()
        {
            PresentationSource ps = PresentationSource.FromVisual(this);
            if (ps != null)
            {
                // Scales 96 by the device transform; for example, a factor of 1.25 gives 120 DPI.
                m_dDpiX = 96 * ps.CompositionTarget.TransformToDevice.M11;
                m_dDpiY = 96 * ps.CompositionTarget.TransformToDevice.M22;
            }
        }

        /// <summary>
        /// Extra colours are parsed from their stored name with ColorConverter; when parsing
        /// throws, the stored ARGB values are used instead, so the method returns a colour in every
        /// case.
        /// </summary>
        private Color GetColorFromInternalColor(InternalColor p_icColor)
        {
            if (p_icColor.ExtraColor)
            {
                Color cColor;
                try
                {
                    cColor = (Color)ColorConverter.ConvertFromString(p_icColor.ExtraColorString);
                }
                catch
                {
                    cColor = Color.FromArgb((byte)p_icColor.Alpha, (byte)p_icColor.Red, (byte)p_icColor.Green, (byte)p_icColor.Blue);
                }
                return cColor;
            }

            return Color.FromArgb((byte)p_icColor.Alpha, (byte)p_icColor.Red, (byte)p_icColor.Green, (byte)p_icColor.Blue);
        }

        /// <summary>
        /// A colour equal to one of the named Colors properties keeps that name, and the ARGB
        /// channels are copied in every case. GetProperties does not guarantee an order, and
        /// colours such as Aqua and Cyan are equal, so which name is kept can vary. Null stores the
        /// system window colour, which the BackColor getter turns back into null.
        /// </summary>
        private InternalColor GetInternalBackColorFromColor(Color? p_cColor)
        {
            InternalColor icColor = new InternalColor();
            Color cColor;

            if (p_cColor.HasValue)
            {
                cColor = p_cColor.Value;

                // Each Colors property is static, so it is read with a null target.
                foreach (PropertyInfo piColor in typeof(Colors).GetProperties())
                {
                    if ((Color)piColor.GetValue(null, null) == cColor)
                    {
                        icColor = new InternalColor(piColor.Name);
                        break;
                    }
                }

                icColor.Alpha = cColor.A;
                icColor.Red = cColor.R;
                icColor.Green = cColor.G;
                icColor.Blue = cColor.B;
            }
            else
            {
                cColor = SystemColors.WindowColor;
                icColor.ExtraColorString = "SystemColors.WindowColor";
                icColor.ExtraColor = true;
                icColor.Alpha = cColor.A;
                icColor.Red = cColor.R;
                icColor.Green = cColor.G;
                icColor.Blue = cColor.B;
            }

            return icColor;
        }

        /// <summary>
        /// Same lookup as the back colour, but null stores the system window text colour, which the
        /// ForeColor getter turns back into null.
        /// </summary>
        private InternalColor GetInternalForeColorFromColor(Color? p_cColor)
        {
            InternalColor icColor = new InternalColor();
            Color cColor;

            if (p_cColor.HasValue)
            {
                cColor = p_cColor.Value;

                foreach (PropertyInfo piColor in typeof(Colors).GetProperties())
                {
                    if ((Color)piColor.GetValue(null, null) == cColor)
                    {
                        icColor = new InternalColor(piColor.Name);
                        break;
                    }
                }

                icColor.Alpha = cColor.A;
                icColor.Red = cColor.R;
                icColor.Green = cColor.G;
                icColor.Blue = cColor.B;
            }
            else
            {
                cColor = SystemColors.WindowTextColor;
                icColor.ExtraColorString = "SystemColors.WindowTextColor";
                icColor.ExtraColor = true;
                icColor.Alpha = cColor.A;
                icColor.Red = cColor.R;
                icColor.Green = cColor.G;
                icColor.Blue = cColor.B;
            }

            return icColor;
        }

        /// <summary>
        /// Starts the trial message timers once, for trial controls outside the designer.
        /// </summary>
        void StartTrialTimer()
        {
            // check if a trial message should be on the control
            if (this.isTrial && false == DesignerProperties.GetIsInDesignMode(this))
            {
                // TrialState.MessageShown is reached through the type, so it is shared by every
                // instance; once any control has set it, the others skip this block.
                if (TrialState.MessageShown == false)
                {
                    TrialState.MessageShown = true;

                    // show trial message every 15 mins.
                    this.trialTimer = new DispatcherTimer();

                    this.trialTimer.Tick +=
                        new EventHandler(this.StartTrialMessageTimer);

                    // The first timer fires after one millisecond; its handler stops it and
                    // creates the timer whose ticks show the dialog.
                    this.trialTimer.Interval = new TimeSpan(0, 0, 0, 0, 1);
                    this.trialTimer.Start();
                }
            }
        }

        /// <summary>
        /// Shows the trial dialog modally, so the handler returns only after the dialog closes.
        /// </summary>
        void ShowTrialMessage(object sender, EventArgs e)
        {
            TrialVersionDialog dialog = new TrialVersionDialog();

            dialog.ShowDialog();
        }

        /// <summary>
        /// Replaces trialTimer with a new timer that shows the dialog on each tick at a 15-minute
        /// interval.
        /// </summary>
        void StartTrialMessageTimer(object sender, EventArgs e)
        {
            this.trialTimer.Stop();

            this.trialTimer = new DispatcherTimer();

            this.trialTimer.Tick += new EventHandler(this.ShowTrialMessage);

            this.trialTimer.Start();
            this.trialTimer.Interval = new TimeSpan(0, 0, 15, 0, 0);
        }

        #endregion

        #region Serialization

        /// <summary>
        /// Runs after XAML has set the properties, which until now were only stored, and then
        /// performs the first full build.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);			
			UpdateControlData();            
        }

        /// <summary>
        /// Completes the setup. &amp;&amp; binds tighter than ||, so a missing text, or text equal
        /// to Name with UpperTextLength 0, becomes the control name with its full length; for
        /// example, Name bc1 gives text bc1 and length 3.
        /// </summary>
        private void UpdateControlData()
        {
            if (core.m_tbTextItem.Text == null ||
                core.m_tbTextItem.Text == Name && core.m_tbTextItem.UpperTextLength == 0)
            {
                core.m_tbTextItem.Text = Name;
                core.m_tbTextItem.UpperTextLength = Name.Length;
            }

            // Recomputes the code for the stored type before the first drawing is built.
            core.setBarcodeType(core.m_ctBarcodeType);

            this.UpdateImage();

            // Writes the core values back while the flag is still false, so these property writes
            // only store values and do not rebuild again.
            Text = core.m_tbTextItem.Text;
            UpperTextLength = core.m_tbTextItem.UpperTextLength;
            BarcodeType = core.m_ctBarcodeType;

            m_bCompleteControlData = true;
        }
        #endregion
        
        #region public functions
        /// <summary>
        /// Draws the cached rotated metafile, which is rebuilt only when m_bRotatedImageStale is set
        /// or none exists yet. Any exception inside is rethrown as this ArgumentException, whatever
        /// its cause.
        /// </summary>
        public void PrintPaint(object graphics, object rect)
        {
            this.StartTrialTimer();

            // Completes the first setup if the control has not been initialized yet, so a metafile
            // can be built.
            if (!m_bCompleteControlData)
                UpdateControlData();

            try
            {
                // Rebuilds only when the cache is stale or missing, so repeated prints reuse one
                // metafile.
                if (m_bRotatedImageStale || m_oRotatedImage == null)
                {
                    // The caller's graphics creates the engine on the first build and serves as
                    // the reference for the metafile.
                    preparePrintImage(graphics);

                    m_oRotatedImage = rotateImage(m_oGraphicsImage);

                    m_bRotatedImageStale = false;
                }

                // Draws the cached metafile into the caller's rectangle on the caller's graphics.
                graphicEngine.DrawImageRect(
                        graphics,
                        m_oRotatedImage,
                        rect);
            }
            catch
            {
                throw new ArgumentException("The parameter graphics must be an object of tpye System.Drawing.Graphics and the parameter rect of type System.Drawing.Rectangle.");
            }
        }

        /// <summary>
        /// The stretch factor scales the background and the barcode, and the same value is used for
        /// both axes.
        /// </summary>
        public void PrintPaint(DrawingContext drawingContext, double stretchFactor)
        {
            // Uses the screen drawing, so no metafile is built on this path.
            if (!m_bCompleteControlData)
                UpdateControlData();
            PaintF(drawingContext, m_imgSource, stretchFactor, stretchFactor);
        }

        #region BarcodeInformation Methods
        /// <summary>
        /// This method returns the default text for a barcode
        /// </summary>
        /// <param name="barcodeType">The barcode type</param>
        /// <returns>Returns the default text for the barcode data</returns>
        public static string GetDefaultText(BarcodeType barcodeType)
        {
            // The static helpers below pass straight through to the core's static methods for the
            // given type.
            return NorvoZo.Barcode.ZenviRoCore.GetDefaultText(barcodeType);
        }

        /// <summary>
        /// This method returns the maximum text length for a barcode
        /// </summary>
        /// <param name="barcodeType">The barcode type</param>
        /// <returns>Returns the maximum text length for barcode data</returns>
        public static int GetMaximumTextLength(BarcodeType barcodeType)
        {
            return NorvoZo.Barcode.ZenviRoCore.GetMaximumTextLength(barcodeType);
        }

        /// <summary>
        /// This method returns the minimum text length for a barcode
        /// </summary>
        /// <param name="barcodeType">The barcode type</param>
        /// <returns>Returns the minimum text length for barcode data</returns>
        public static int GetMinimumTextLength(BarcodeType barcodeType)
        {
            return NorvoZo.Barcode.ZenviRoCore.GetMinimumTextLength(barcodeType);
        }

        /// <summary>
        /// This method checks whether barcode text is valid or not
        /// </summary>
        /// <param name="barcodeType">The barcode type</param>
        /// <param name="text">The barcode text</param>
        /// <returns>Returns true if barcode text is valid</returns>
        public static bool IsTextValid(BarcodeType barcodeType, string text, out string errorMessage)
        {
            return NorvoZo.Barcode.ZenviRoCore.IsTextValid(barcodeType, text, out errorMessage);
        }
        #endregion

        #region Serialization
        /// <summary>
        /// Each Load and Save first completes the setup, so the core is saved or replaced only
        /// after it holds a full state; overloads without a format use XML.
        /// </summary>
        public void Load(Stream stream)
        {
            if (!m_bCompleteControlData)
                UpdateControlData();
            core.Load(stream, SerializationFormat.Xml);
        }

        public void Load(Stream stream, SerializationFormat format)
        {
            if (!m_bCompleteControlData)
                UpdateControlData();
            core.Load(stream, format);
        }

        public void Load(string fileName)
        {
            if (!m_bCompleteControlData)
                UpdateControlData();
            // This overload forwards to the one with a format, which checks the flag again and
            // finds it set.
            Load(fileName, SerializationFormat.Xml);
        }

        public void Load(string fileName, SerializationFormat format)
        {
            if (!m_bCompleteControlData)
                UpdateControlData();
            core.Load(fileName, format);
        }

        public void Load(System.IO.TextReader textReader)
        {
            if (!m_bCompleteControlData)
                UpdateControlData();
            core.Load(textReader);
        }

        public void Load(System.Xml.XmlReader xmlReader)
        {
            if (!m_bCompleteControlData)
                UpdateControlData();
            core.Load(xmlReader);
        }

        public void Save(Stream stream)
        {
            if (!m_bCompleteControlData)
                UpdateControlData();
            core.Save(stream, SerializationFormat.Xml);
        }

        public void Save(Stream stream, SerializationFormat format)
        {
            if (!m_bCompleteControlData)
                UpdateControlData();
            core.Save(stream, format);
        }

        public void Save(string fileName)
        {
            if (!m_bCompleteControlData)
                UpdateControlData();
            core.Save(fileName, SerializationFormat.Xml);
        }

        public void Save(string fileName, SerializationFormat format)
        {
            if (!m_bCompleteControlData)
                UpdateControlData();
            core.Save(fileName, format);
        }

        public void Save(System.IO.TextWriter textWriter)
        {
            if (!m_bCompleteControlData)
                UpdateControlData();
            core.Save(textWriter);
        }

        public void Save(System.Xml.XmlWriter xmlWriter)
        {
            if (!m_bCompleteControlData)
                UpdateControlData();
            core.Save(xmlWriter);
        }
        #endregion

        #region SaveImage
        /// <summary>
        /// Writes the WPF-rendered bitmap to a file; FileMode.Create replaces an existing file.
        /// </summary>
        public void SaveImage(string imageFileName, ImageFormat format)
        {
            if (!m_bCompleteControlData)
                UpdateControlData();

            using (var fs = new FileStream(imageFileName,
                FileMode.Create
                ))
                SaveImage(fs, format);
        }

        /// <summary>
        /// Writes the System.Drawing image to a file, rebuilding the cached metafile first when
        /// needed.
        /// </summary>
        public void SaveImage(string imageFileName, 
            Gdi.Imaging.ImageFormat format)
        {
            if (!m_bCompleteControlData)
                UpdateControlData();

            using (var fs = new FileStream(imageFileName, 
                FileMode.Create
                ))
            {
                // The cached rotated metafile is reused when current, as in PrintPaint.
                if (m_bRotatedImageStale || m_oRotatedImage == null)
                {
                    // A graphics for the desktop window serves as the reference surface for
                    // building the metafile, and it is disposed right after.
                    using (Gdi.Graphics grScreen = Gdi.Graphics.FromHwndInternal(IntPtr.Zero))
                        this.preparePrintImage(grScreen);

                    m_oRotatedImage = rotateImage(m_oGraphicsImage);

                    m_bRotatedImageStale = false;						
                }

                // We handle EMF files here
                if (format.Guid == System.Drawing.Imaging.ImageFormat.Emf.Guid)
                {
                    // EMF is written as a new metafile recorded into the file stream, using the
                    // desktop device context as reference, with the cached metafile drawn into it
                    // at 0, 0; disposing meta completes the file.
                    Gdi.Graphics gr = Gdi.Graphics.FromHwndInternal(IntPtr.Zero);

                    IntPtr context = gr.GetHdc();
                    var meta = new Gdi.Imaging.Metafile(fs, context);

                    gr.ReleaseHdc();
                    gr.Dispose();
                    gr = Gdi.Graphics.FromImage(meta);

                    gr.DrawImage((Gdi.Imaging.Metafile)m_oRotatedImage,
                        new Gdi.Point(0, 0));

                    gr.Dispose();
                    meta.Dispose();
                }
                else if (format.Guid == System.Drawing.Imaging.ImageFormat.Wmf.Guid)
                {
                    // WMF is refused after the stream is closed.
                    fs.Close();
                    throw new NotSupportedException();
                }
                else
                    ((Gdi.Imaging.Metafile)m_oRotatedImage).Save(fs, format);
            
                fs.Close();
            }
        }

        /// <summary>
        /// Stream version of the System.Drawing export; the caller keeps ownership of the stream,
        /// which is not closed here.
        /// </summary>
        public void SaveImage(Stream imageStream, Gdi.Imaging.ImageFormat format)
        {
            if (!m_bCompleteControlData)
                UpdateControlData();

            if (m_bRotatedImageStale || m_oRotatedImage == null)
            {			
                using (Gdi.Graphics grScreen = Gdi.Graphics.FromHwndInternal(IntPtr.Zero))
                    this.preparePrintImage(grScreen);

                m_oRotatedImage = rotateImage(m_oGraphicsImage);

                m_bRotatedImageStale = false;						
            }

            // We handle EMF files here and will return the filestream directly after saving
            if (format.Guid == System.Drawing.Imaging.ImageFormat.Emf.Guid)
            {
                // Same EMF recording as the file version, written into the caller's stream.
                Gdi.Graphics gr = Gdi.Graphics.FromHwndInternal(IntPtr.Zero);

                IntPtr context = gr.GetHdc();
                var meta = new Gdi.Imaging.Metafile(imageStream, context);

                gr.ReleaseHdc();
                gr.Dispose();
                gr = Gdi.Graphics.FromImage(meta);

                gr.DrawImage((Gdi.Imaging.Metafile)m_oRotatedImage,
                    new Gdi.Point(0, 0));

                gr.Dispose();
                meta.Dispose();
                
                return;
            }
            else if (format.Guid == System.Drawing.Imaging.ImageFormat.Wmf.Guid)
                throw new NotSupportedException();
            else
                ((Gdi.Imaging.Metafile)m_oRotatedImage).Save(imageStream, format);
        
        }

        /// <summary>
        /// Renders the same painting as OnRender into a bitmap of the control size at the current
        /// DPI, in pixels at that DPI, then encodes it in the chosen format.
        /// </summary>
        public void SaveImage(System.IO.Stream imageStream, ImageFormat format)
        {
            // Completes the first setup so that m_imgSource exists before painting.
            if (!m_bCompleteControlData)
                UpdateControlData();

            BitmapEncoder bEnc = null;

            // create DrawingVisual, DrawingContext and render the barcode
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                this.PaintF(dc, m_imgSource, 1, 1);
            }

            // save the image to file
            var bitmap = new RenderTargetBitmap(
                (int)(m_size.Width * m_dDpiX / 96),
                (int)(m_size.Height * m_dDpiY / 96),
                m_dDpiX, m_dDpiY,
                PixelFormats.Default);
            bitmap.Render(visual);

            // Maps the library's own format values to the WPF encoder classes.
            switch (format)
            {
                case ImageFormat.BMP: bEnc = new BmpBitmapEncoder(); break;
                case ImageFormat.GIF: bEnc = new GifBitmapEncoder(); break;
                case ImageFormat.JPEG: bEnc = new JpegBitmapEncoder(); break;
                case ImageFormat.PNG: bEnc = new PngBitmapEncoder(); break;
                case ImageFormat.TIFF: bEnc = new TiffBitmapEncoder(); break;
                case ImageFormat.WMP: bEnc = new WmpBitmapEncoder(); break;
            }

            bEnc.Frames.Add(BitmapFrame.Create(bitmap));
            bEnc.Save(imageStream);
        }
        #endregion

        #endregion

        #region Licence
        string ILicensedComponent.GetProductKey()
        {
            return "5b703a73-48f0-11e2-a4f7-0013d350667c";
        }

        string ILicensedComponent.GetSerialNumber()
        {
            return "BWSerialNoXXX";
        }

        /// <summary>
        /// CODEBASE, the level the constructor treats as a trial, is returned only for the serial
        /// number that GetSerialNumber gives; any other serial number gets RDCOM.
        /// </summary>
        LicenseLevel ILicensedComponent.GetLicenseLevel(string serialNumber)
        {
            if (serialNumber == "BWSerialNoXXX")
                return LicenseLevel.CODEBASE;

            return LicenseLevel.RDCOM;
        }

        #endregion

        #region Dependency Properties / Belongs to private functions	
        /// <summary>
        /// Width and Height are re-owned with a NaN default and a callback that keeps m_size in
        /// step with the set size.
        /// </summary>
        public static readonly DependencyProperty WidthProperty =
            FrameworkElement.WidthProperty.AddOwner(typeof(ZenviRoControl),
            new FrameworkPropertyMetadata(Double.NaN,
            new PropertyChangedCallback(OnWidthAndHeightChanged)));

        public static readonly DependencyProperty HeightProperty =
            FrameworkElement.HeightProperty.AddOwner(typeof(ZenviRoControl),
            new FrameworkPropertyMetadata(Double.NaN,
            new PropertyChangedCallback(OnWidthAndHeightChanged)));

        /// <summary>
        /// Marked as inheriting, so a value set higher in the element tree flows down to nested
        /// controls; the default is Code_128A.
        /// </summary>
        public static readonly DependencyProperty BarcodeTypeProperty =
             DependencyProperty.Register("BarcodeType", typeof(BarcodeType),
             typeof(ZenviRoControl),
                 new FrameworkPropertyMetadata(BarcodeType.Code_128A,
                     FrameworkPropertyMetadataOptions.Inherits,
                     new PropertyChangedCallback(OnBarcodeTypeChanged)));


        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string),
            typeof(ZenviRoControl),
                new FrameworkPropertyMetadata(null,
                    FrameworkPropertyMetadataOptions.Inherits,
                    new PropertyChangedCallback(OnTextChanged)));

        public static readonly DependencyProperty UpperTextLengthProperty =
            DependencyProperty.Register("UpperTextLength", typeof(int),
            typeof(ZenviRoControl),
                new FrameworkPropertyMetadata(0,
                    FrameworkPropertyMetadataOptions.Inherits,
                    new PropertyChangedCallback(OnUpperTextLengthChanged)));

        /// <summary>
        /// Copies the changed side into m_size and rebuilds only once the control data is complete.
        /// </summary>
        private static void OnWidthAndHeightChanged(
            DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            ZenviRoControl barcodeControl = (ZenviRoControl)sender;
            
            switch (args.Property.Name)
            {
                case "Width":
                    barcodeControl.m_size.Width = (double)args.NewValue; break;
                case "Height":
                    barcodeControl.m_size.Height = (double)args.NewValue; break;
            }

            if (barcodeControl.m_bCompleteControlData)
                barcodeControl.UpdateImage();
        }

        /// <summary>
        /// Before setup completes, only the type is stored. Afterwards, the core may adjust the
        /// text for the new type, so the check-value flags are remembered before the change and
        /// compared after it, and the settings object is notified of each flag that changed.
        /// </summary>
        private static void OnBarcodeTypeChanged(
            DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            ZenviRoControl barcodeControl = sender as ZenviRoControl;

            if (barcodeControl.m_bCompleteControlData)
            {
                bool bHadCheckValue = barcodeControl.core.m_tbTextItem.HasCheckValue;
                bool bShowedCheckValue = barcodeControl.core.m_tbTextItem.ShowCheckValue;

                // setBarcodeType may change the text, length and check values, which the
                // write-back below picks up.
                barcodeControl.core.setBarcodeType((BarcodeType)args.NewValue);

                barcodeControl.UpdateImage();

                // m_bUpdatingProperties makes the Text and UpperTextLength callbacks return early
                // while the core's adjusted values are written back. This keeps those callbacks from
                // calling setBarcodeType a second time.
                barcodeControl.m_bUpdatingProperties = true;
                barcodeControl.Text = barcodeControl.core.m_tbTextItem.Text;
                barcodeControl.UpperTextLength = barcodeControl.core.m_tbTextItem.UpperTextLength;

                barcodeControl.m_bUpdatingProperties = false;

                if(bHadCheckValue != barcodeControl.core.m_tbTextItem.HasCheckValue)
                    barcodeControl.m_btbSettings.notifyClasses("HasCheckValue");

                if (bShowedCheckValue != barcodeControl.core.m_tbTextItem.ShowCheckValue)
                    barcodeControl.m_btbSettings.notifyClasses("ShowCheckValue");				
            }
            else
                barcodeControl.core.m_ctBarcodeType = (BarcodeType)args.NewValue;

        }

        /// <summary>
        /// Returns early during the write-back from OnBarcodeTypeChanged; otherwise it stores the
        /// text and, after setup, recomputes through the string overload of setBarcodeType.
        /// </summary>
        private static void OnTextChanged(
            DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            ZenviRoControl barcodeControl = sender as ZenviRoControl;
            if (barcodeControl.m_bUpdatingProperties)
                return;
            barcodeControl.core.m_tbTextItem.Text = (string)args.NewValue;

            if (barcodeControl.m_bCompleteControlData)
            {
                barcodeControl.core.setBarcodeType((string)args.NewValue);
                barcodeControl.UpdateImage();
            }
        }

        /// <summary>
        /// Same pattern as OnTextChanged, recomputing through the int overload of setBarcodeType.
        /// </summary>
        private static void OnUpperTextLengthChanged(
            DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            ZenviRoControl barcodeControl = sender as ZenviRoControl;
            if (barcodeControl.m_bUpdatingProperties)
                return;
            barcodeControl.core.m_tbTextItem.UpperTextLength = (int)args.NewValue;
            if (barcodeControl.m_bCompleteControlData)
            {
                barcodeControl.core.setBarcodeType((int)args.NewValue);
                barcodeControl.UpdateImage();
            }
        }

        #endregion

        #region public properties
        [NorvoZo.Localizable.LocalizableAttribute("PROP_ADDITIONALTEXT")]
        [Category("Appearance")]			
		public string AdditionalText
        {
            get { return core.m_tbTextItem.AdditionalText; }
            // Rebuilds only when the text actually changes and setup is complete.
            set
            {
                string sTmp = core.m_tbTextItem.AdditionalText;
                core.m_tbTextItem.AdditionalText = value;

                if (sTmp != value)
                {
                    if (m_bCompleteControlData)
                        UpdateImage();
                }
            }
        }

        [NorvoZo.Localizable.LocalizableAttribute("PROP_ALIGNMENT"),
           DefaultValue(NorvoZo.Barcode.Alignment.MiddleCenter),
           Category("Layout")]
		public NorvoZo.Barcode.Alignment Alignment
        {
            get { return core.m_tbTextItem.AdditionalTextAlignment; }
            // The alignment decides where the core and the position methods place the box, so a
            // change rebuilds.
            set
            {
                NorvoZo.Barcode.Alignment ftmp = core.m_tbTextItem.AdditionalTextAlignment;
                core.m_tbTextItem.AdditionalTextAlignment = value;

                if (ftmp != value)
                {
                    if (m_bCompleteControlData)
                        UpdateImage();
                }
            }
        }

        [NorvoZo.Localizable.LocalizableAttribute("PROP_ANGLE"),
        System.ComponentModel.DefaultValue(typeof(int), "0"),
        Category("Layout")]
        public int Angle
        {
            get { return m_iAngle; }
            // The angle goes into the image rectangle, the line width and the positions, so any
            // change rebuilds once setup is complete.
            set
            {
                if (m_iAngle != value)
                {
                    m_iAngle = value;
                    if (m_bCompleteControlData)
                        UpdateImage();
                }
            }
        }


        [NorvoZo.Localizable.LocalizableAttribute("PROP_BACKCOLOR"),
           DefaultValue(typeof(System.Windows.Media.Color?), "null")]
        public System.Windows.Media.Color? BackColor
        {
            get 
            {
                // The system window colour is reported as null, matching the default set in the
                // constructor.
                if (core.m_tbTextItem.BackColor.ExtraColor && 
                    core.m_tbTextItem.BackColor.ExtraColorString == "SystemColors.WindowColor")
                    return null;

                return GetColorFromInternalColor(core.m_tbTextItem.BackColor); 
            }
            set
            {
                // The back colour is painted by PaintF and rotateImage, not baked into the
                // drawing. A repaint and a fresh print metafile are therefore enough.
                core.setBackColor(GetInternalBackColorFromColor(value));

                if (m_bCompleteControlData)
                {
                    m_bRotatedImageStale = true;
                    this.InvalidateVisual();
                }
            }
        }

        [NorvoZo.Localizable.LocalizableAttribute("PROP_FORECOLOR"),
           DefaultValue(typeof(System.Windows.Media.Color?), "null")]		
		public System.Windows.Media.Color? ForeColor
        {
            // The system window text colour is reported as null, matching the constructor default.
            get 
            {
                if (core.m_tbTextItem.ForeColor.ExtraColor &&
                    core.m_tbTextItem.ForeColor.ExtraColorString == "SystemColors.WindowTextColor")
                    return null;

                return GetColorFromInternalColor(core.m_tbTextItem.ForeColor); 

            }
            // The fore colour is built into the drawing brush, so a change needs a full rebuild.
            set
            {
                core.setForeColor(GetInternalForeColorFromColor(value));

                if (m_bCompleteControlData)
                    UpdateImage();
            }
        }
		
		[NorvoZo.Localizable.LocalizableAttribute("PROP_TEXT"),
         Category("Appearance")]
		public string Text
		{
		    get { return (string)GetValue(TextProperty); }
		    set { SetValue(TextProperty, value); }
		}

        [NorvoZo.Localizable.LocalizableAttribute("PROP_TEXTALIGNMENT"),
         DefaultValue(NorvoZo.Barcode.TextAlignment.Bottom),
         Category("Layout")]
        public NorvoZo.Barcode.TextAlignment TextAlignment
        {
            get { return core.m_tbTextItem.TextAlignment; }
            // Rebuilds on every assignment, even when the value is unchanged.
            set
            {
                core.m_tbTextItem.TextAlignment = value;

                if (m_bCompleteControlData)
                    UpdateImage();
            }
        }

        [NorvoZo.Localizable.LocalizableAttribute("PROP_BARCODETYPE"),
           DefaultValue(BarcodeType.Code_128A),
           Category("Data")]
        public BarcodeType BarcodeType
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

        [Browsable(false)]
        public BarcodeTypeSettings BarcodeTypeSettings
        {
            get { return m_btbSettings; }
        }
       
        [Category("Behavior"),
            DefaultValue(true),
            NorvoZo.Localizable.LocalizableAttribute("PROP_SHOWTEXT")]
        public bool ShowText
        {
            get { return core.m_tbTextItem.ShowText; }
            // Rebuilds on every assignment once setup is complete.
            set
            {
                core.m_tbTextItem.ShowText = value;
                if (m_bCompleteControlData)
                    UpdateImage();
            }
        }

        [NorvoZo.Localizable.LocalizableAttribute("PROP_UPPERTEXTLENGTH"),
        Category("Behavior")]
        public int UpperTextLength
        {
            get { return (int)GetValue(UpperTextLengthProperty); }
            set { SetValue(UpperTextLengthProperty, value); }
        }
        
        [System.Reflection.Obfuscation(Exclude = true)]
        internal InternalColor BackColorAsInternalColor
        {
            get { return core.m_tbTextItem.BackColor; }
        }

        [System.Reflection.Obfuscation(Exclude = true)]
        internal InternalColor ForeColorAsInternalColor
        {
            get { return core.m_tbTextItem.ForeColor; }
        }

        /// <summary>
        /// Returns a new BarcodeSize from m_size on each call.
        /// </summary>
        [System.Reflection.Obfuscation(Exclude = true)]
        internal BarcodeSize ControlSize
        {
            get { return new BarcodeSize(m_size.Width, m_size.Height); }
        }
		#endregion
    }		
}
