/*
 * Represents /Pages/_ViewImports.cshtml as a Razor page whose ExecuteAsync writes no output. Its
 * only content is a set of helper properties that the Razor view activator fills in before the
 * page runs.
 */
#pragma warning disable 1591

namespace LabPortal.Web.Pages
{
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;

    // This metadata ties the type to the identifier "/Pages/_ViewImports.cshtml", which the Razor
    // runtime uses to match it to its path.
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute(@"Identifier", @"/Pages/_ViewImports.cshtml")]
    #nullable restore
    internal sealed class Pages__ViewImports : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        /// <summary>
        /// The body is empty, so running this page renders nothing; warning 1998 is disabled
        /// because the async method has no await.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
        }
        #pragma warning restore 1998
        /// <summary>
        /// RazorInject marks each property below for the activator to set from dependency
        /// injection; default! only quiets nullable warnings until then.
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
