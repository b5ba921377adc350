/*
 * Builds Avalonia control-template visual trees in code: bordered content presenters whose chrome,
 * content and alignment follow the templated parent through template bindings, and a slider track
 * made of a Track with transparent repeat buttons and a 14x14 thumb. Each public builder takes an
 * IServiceProvider and returns its root control as object, registering named parts in whatever
 * INameScope that provider supplies. Nested templates go through CreateTemplate, which wraps a
 * builder in a FuncControlTemplate and gives it a provider that answers with that template's own
 * name scope and forwards every other request to the outer provider.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views
{
    public partial class MainWindow : ProtectedWindow, IModalDialogCursorProtectionOwner
    {
        private static partial class MainWindowXamlBuilder
        {
            /// <summary>
            /// Same chrome and content bindings as BuildBorderPresenter, plus a registered name and
            /// a render transform origin at the relative center (0.5, 0.5), so any scale or
            /// rotation applied to the surface pivots on its middle rather than its top-left
            /// corner.
            /// </summary>
            public static object BuildStartSessionHoverSurface(IServiceProvider serviceProvider)
            {
                var surface = new Border();
                surface.Name = "StartSessionHoverSurface";
                RegisterName(serviceProvider, "StartSessionHoverSurface", surface);
                BindBorderChrome(surface);
                // Template priority is the level used for values set inside a control template, so
                // a local value on the surface still overrides it.
                surface.SetValue(Visual.RenderTransformOriginProperty, new RelativePoint(0.5, 0.5, RelativeUnit.Relative), BindingPriority.Template);

                var presenter = new ContentPresenter();
                surface.Child = presenter;
                BindPresenterContent(presenter);
                return surface;
            }

            /// <summary>
            /// Padding of the templated parent is not applied here; content sits directly against
            /// the border's inner edge.
            /// </summary>
            public static object BuildBorderPresenter(IServiceProvider serviceProvider)
            {
                var border = new Border();
                BindBorderChrome(border);

                var presenter = new ContentPresenter();
                border.Child = presenter;
                BindPresenterContent(presenter);
                return border;
            }

            /// <summary>
            /// Padding is applied as the presenter's margin, so a Padding of 8 leaves 8 units
            /// between the border and the content on each side.
            /// </summary>
            public static object BuildMarginPaddedPresenter(IServiceProvider serviceProvider)
            {
                var border = new Border();
                BindBorderChrome(border);

                var presenter = new ContentPresenter();
                border.Child = presenter;
                BindPresenterContent(presenter);
                BindToTemplate(presenter, Layoutable.MarginProperty, TemplatedControl.PaddingProperty);
                return border;
            }

            /// <summary>
            /// Padding goes on the border itself, and clipping cuts off any child drawing that
            /// extends past the border's bounds.
            /// </summary>
            public static object BuildClippedPaddedPresenter(IServiceProvider serviceProvider)
            {
                var border = new Border();
                BindBorderChrome(border);
                BindToTemplate(border, Decorator.PaddingProperty, TemplatedControl.PaddingProperty);
                border.SetValue(Visual.ClipToBoundsProperty, true, BindingPriority.Template);

                var presenter = new ContentPresenter();
                border.Child = presenter;
                BindPresenterContent(presenter);
                return border;
            }

            /// <summary>
            /// The grid fixes the height at 20, leaving room for the 14-high thumb.
            /// </summary>
            public static object BuildSliderTrack(IServiceProvider serviceProvider)
            {
                var grid = new Grid();
                grid.SetValue(Layoutable.HeightProperty, 20d, BindingPriority.Template);

                var track = new Track();
                grid.Children.Add(track);
                track.Name = "PART_Track";
                // The name PART_Track is registered so the templated Slider can find its track by
                // name once the template is applied.
                RegisterName(serviceProvider, "PART_Track", track);
                BindToTemplate(track, Track.MinimumProperty, RangeBase.MinimumProperty);
                BindToTemplate(track, Track.MaximumProperty, RangeBase.MaximumProperty);
                BindToTemplate(track, Track.ValueProperty, RangeBase.ValueProperty);
                BindToTemplate(track, Track.OrientationProperty, Slider.OrientationProperty);
                BindToTemplate(track, Track.IsDirectionReversedProperty, Slider.IsDirectionReversedProperty);

                // The repeat buttons fill the track on either side of the thumb; Focusable is
                // false so pressing them does not take keyboard focus.
                var decreaseButton = new RepeatButton();
                track.SetValue(Track.DecreaseButtonProperty, decreaseButton, BindingPriority.Template);
                decreaseButton.SetValue(InputElement.FocusableProperty, false, BindingPriority.Template);
                // The button template is not built here; CreateTemplate defers the build until the
                // template is applied.
                decreaseButton.SetValue(TemplatedControl.TemplateProperty, CreateTemplate(serviceProvider, BuildDecreaseButtonTemplate), BindingPriority.Template);

                var increaseButton = new RepeatButton();
                track.SetValue(Track.IncreaseButtonProperty, increaseButton, BindingPriority.Template);
                increaseButton.SetValue(InputElement.FocusableProperty, false, BindingPriority.Template);
                increaseButton.SetValue(TemplatedControl.TemplateProperty, CreateTemplate(serviceProvider, BuildIncreaseButtonTemplate), BindingPriority.Template);

                var thumb = new Thumb();
                track.SetValue(Track.ThumbProperty, thumb, BindingPriority.Template);
                thumb.SetValue(Layoutable.WidthProperty, 14d, BindingPriority.Template);
                thumb.SetValue(Layoutable.HeightProperty, 14d, BindingPriority.Template);
                thumb.SetValue(TemplatedControl.TemplateProperty, CreateTemplate(serviceProvider, BuildThumbTemplate), BindingPriority.Template);

                return grid;
            }

            public static object BuildDecreaseButtonTemplate(IServiceProvider serviceProvider)
            {
                var border = new Border();
                // The alpha byte is zero, so the border is invisible, yet unlike a null background
                // a transparent one still receives pointer input, so presses on the empty track
                // reach the button.
                border.SetValue(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu), BindingPriority.Template);
                return border;
            }

            public static object BuildIncreaseButtonTemplate(IServiceProvider serviceProvider)
            {
                var border = new Border();
                border.SetValue(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu), BindingPriority.Template);
                return border;
            }

            /// <summary>
            /// Maps the four chrome properties of the templated parent onto the border, so changing
            /// Background, BorderBrush, BorderThickness or CornerRadius on the control restyles the
            /// template.
            /// </summary>
            private static void BindBorderChrome(Border border)
            {
                BindToTemplate(border, Border.BackgroundProperty, TemplatedControl.BackgroundProperty);
                BindToTemplate(border, Border.BorderBrushProperty, TemplatedControl.BorderBrushProperty);
                BindToTemplate(border, Border.BorderThicknessProperty, TemplatedControl.BorderThicknessProperty);
                BindToTemplate(border, Border.CornerRadiusProperty, TemplatedControl.CornerRadiusProperty);
            }

            private static void BindPresenterContent(ContentPresenter presenter)
            {
                BindToTemplate(presenter, ContentPresenter.ContentProperty, ContentControl.ContentProperty);
                BindToTemplate(presenter, Layoutable.HorizontalAlignmentProperty, ContentControl.HorizontalContentAlignmentProperty);
                BindToTemplate(presenter, Layoutable.VerticalAlignmentProperty, ContentControl.VerticalContentAlignmentProperty);
            }

            private static void BindToTemplate(AvaloniaObject target, AvaloniaProperty property, AvaloniaProperty templateProperty)
            {
                // A TemplateBinding resolves against the templated parent, so it takes effect only
                // when the target ends up inside an applied control template.
                target.Bind(property, new TemplateBinding(templateProperty));
            }

            private static void RegisterName(IServiceProvider serviceProvider, string name, object element)
            {
                // With a null provider or no INameScope service, nothing is registered and no
                // exception is raised.
                var nameScope = serviceProvider?.GetService(typeof(INameScope)) as INameScope;
                nameScope?.Register(name, element);
            }

            private static IControlTemplate CreateTemplate(IServiceProvider serviceProvider, Func<IServiceProvider, object> build)
            {
                // The lambda runs every time the template is applied; the templated parent
                // argument is ignored, and the cast throws if the builder returns something that
                // is not a Control.
                return new FuncControlTemplate((_, nameScope) => (Control)build(new TemplateScopeServiceProvider(nameScope, serviceProvider)));
            }

            /// <summary>
            /// Wraps the outer provider so that a nested template's builder sees that template's
            /// name scope instead of the outer one.
            /// </summary>
            private sealed class TemplateScopeServiceProvider : IServiceProvider
            {
                private readonly INameScope _nameScope;
                private readonly IServiceProvider _parent;

                public TemplateScopeServiceProvider(INameScope nameScope, IServiceProvider parent)
                {
                    _nameScope = nameScope;
                    _parent = parent;
                }

                public object GetService(Type serviceType)
                {
                    // Answering with the nested scope keeps names registered inside the nested
                    // template apart from the outer template's names.
                    if (serviceType == typeof(INameScope))
                    {
                        return _nameScope;
                    }

                    // Every other service type is forwarded; with no parent the result is null.
                    return _parent?.GetService(serviceType);
                }
            }
        }
    }
}
