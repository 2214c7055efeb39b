/*
 * Image that shows its picture grayed out and faded while disabled. The static constructor
 * overrides metadata so that changes to both IsEnabled and Source run ApplyGrayScaleImage. When
 * disabled, the source is wrapped in a Gray32Float FormatConvertedBitmap and the original serves
 * as the opacity mask. When enabled, the wrapper's inner source is put back. The wrapper type
 * itself marks the grayed state, so repeated calls do not stack.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Diffinity
{
    // fixes MS bug of missed auto gray scale
    public sealed class AutoGrayImage : Image
    {
        static AutoGrayImage()
        {
            // Keeps true as the default for IsEnabled on this type.
            UIElement.IsEnabledProperty.OverrideMetadata(typeof(AutoGrayImage), new FrameworkPropertyMetadata(true, OnAutoGrayScaleImageIsEnabledPropertyChanged));
            Image.SourceProperty.OverrideMetadata(typeof(AutoGrayImage), new FrameworkPropertyMetadata(null, OnAutoGrayScaleImageSourcePropertyChanged));
        }
        
        /// <summary>
        /// Returns null for other element types or when there is no Source, so the callbacks do
        /// nothing.
        /// </summary>
        private static AutoGrayImage GetImageWithSource(DependencyObject source)
        {
            AutoGrayImage autoGrayScaleImg = source as AutoGrayImage;

            if (null == autoGrayScaleImg)
                return null;
            if (null == autoGrayScaleImg.Source)
                return null;
            return autoGrayScaleImg;
        }

        private static void OnAutoGrayScaleImageSourcePropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs args)
        {
            var img = GetImageWithSource(source);
            if (null != img)
                ApplyGrayScaleImage(img, img.IsEnabled);
        }

        private static void OnAutoGrayScaleImageIsEnabledPropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs args)
        {
            var img = GetImageWithSource(source);
            if (null != img)
            {
                bool isEnabled = Convert.ToBoolean(args.NewValue);
                ApplyGrayScaleImage(img, isEnabled);
            }
        }

        private static void ApplyGrayScaleImage(AutoGrayImage autoGrayScaleImg, bool isEnabled)
        {
            try
            {
                if (!isEnabled)
                {
                    //Create the Grayscale Effect
                    BitmapSource bitmapImage = null;
                    // An already gray image is left alone. This also ends the call that the Source
                    // assignment below triggers: that call passes IsEnabled false, finds the
                    // wrapper and returns.
                    if (autoGrayScaleImg.Source is FormatConvertedBitmap)
                        return;
                    else if (autoGrayScaleImg.Source is BitmapSource)
                        bitmapImage = (BitmapSource)autoGrayScaleImg.Source;
                    else
                        bitmapImage = new BitmapImage(new Uri(autoGrayScaleImg.Source.ToString()));

                    FormatConvertedBitmap grayBitmapSource = new FormatConvertedBitmap(bitmapImage, PixelFormats.Gray32Float, null, 0);
                    autoGrayScaleImg.SetCurrentValue(SourceProperty, grayBitmapSource);
                    // Gray32Float has no alpha channel, so the original color bitmap serves as the
                    // mask to keep transparent areas transparent.
                    autoGrayScaleImg.OpacityMask = new ImageBrush(((FormatConvertedBitmap)autoGrayScaleImg.Source).Source);
                    autoGrayScaleImg.Opacity = 0.45;
                }
                else
                {
                    //Restore old image
                    if (autoGrayScaleImg.Source is FormatConvertedBitmap) {
                        // Putting the original back triggers the Source callback again with
                        // IsEnabled true, which finds a plain BitmapSource and clears the mask
                        // and opacity as below.
                        autoGrayScaleImg.SetCurrentValue(SourceProperty, ((FormatConvertedBitmap)autoGrayScaleImg.Source).Source);
                    }
                    else if (autoGrayScaleImg.Source is BitmapSource && autoGrayScaleImg.OpacityMask == null) {
                        // A plain bitmap without a mask while enabled has nothing to undo.
                        return;
                    }
                    autoGrayScaleImg.OpacityMask = null;
                    autoGrayScaleImg.Opacity = 1;
                }
            }
            catch
            {
                // Ignore, exceptions here should not affect app
            }
        }
    }
}
