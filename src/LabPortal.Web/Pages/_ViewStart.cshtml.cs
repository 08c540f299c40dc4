/*
 * Represents /Pages/_ViewStart.cshtml as a Razor page whose only work is to set Layout to
 * "_Layout" when it runs. As a start page, it gives that layout to the pages it applies to. The
 * injected helper properties are set by the view activator before ExecuteAsync is called.
 */
#pragma warning disable 1591
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(LabPortal.Web.Pages.Pages__ViewStart), @"mvc.1.0.view", @"/Pages/_ViewStart.cshtml")]

namespace LabPortal.Web.Pages
{
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;

    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute(@"Identifier", @"/Pages/_ViewStart.cshtml")]
    #nullable restore
    internal sealed class Pages__ViewStart : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
// "_Layout" is a name rather than a file path, so the view engine resolves it through its layout
// search locations; a page that assigns Layout itself overrides this.
Layout = "_Layout";
        }
        #pragma warning restore 1998
        /// <summary>
        /// As in the view-imports type, these RazorInject properties are filled from dependency
        /// injection, not by this class.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInject]
        public IHtmlHelper<dynamic> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
