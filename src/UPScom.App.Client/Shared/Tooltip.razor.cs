/*
 * Wraps child content in a span that carries Text in a custom tooltip attribute; showing the tip
 * is left to whatever styles or scripts target that attribute.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace UPScom.App.Client.Shared
{
    public class Tooltip : ComponentBase
    {
        [Parameter]
        public RenderFragment? ChildContent { get; set; }
        [Parameter]
        public string? Text { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "tooltip", Text);
            builder.AddContent(3, ChildContent);
            builder.CloseElement();
        }
    }
}
