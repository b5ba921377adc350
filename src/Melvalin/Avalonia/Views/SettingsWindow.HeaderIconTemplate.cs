/*
 * Builds a single shared control template for a ContentControl. The template is a Border that
 * copies the background, border brush and border thickness from the templated control, and it
 * keeps square corners and a fixed drop shadow. The Border wraps a ContentPresenter that shows the
 * control's content.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Melvalin.Avalonia.Views
{
    public partial class SettingsWindow : ProtectedWindow
    {
        private static readonly FuncControlTemplate<ContentControl> HeaderIconTemplate = new FuncControlTemplate<ContentControl>((parent, scope) =>
        {
            var headerIconBorder = new Border { Name = "HeaderIconBorder" };
            // Registering the border in the name scope makes it findable as a template part under
            // this name.
            scope.Register("HeaderIconBorder", headerIconBorder);

            headerIconBorder.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            headerIconBorder.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
            headerIconBorder.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
            headerIconBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(0d, 0d, 0d, 0d), BindingPriority.Template);
            headerIconBorder.SetValue(Border.BoxShadowProperty, BoxShadows.Parse("0 1 3 0 #33000000"), BindingPriority.Template);

            var contentPresenter = new ContentPresenter();
            headerIconBorder.Child = contentPresenter;

            contentPresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            // The presenter's own alignment comes from the control's content alignment properties,
            // so it positions the content inside the border.
            contentPresenter.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
            contentPresenter.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));

            return headerIconBorder;
        });
    }
}
