/*
 * Renders a fixed help page about the Hyper-V Notes template (Owner, Duration, Description) and
 * the portal's VM lifecycle rules. ExecuteAsync sets the page title, then writes static HTML in
 * order, with five numbers from the injected AppSettings placed between the pieces. The Settings
 * property has to be set before ExecuteAsync runs, because the method reads it at once. ViewData
 * and Model expose the page context's view data, typed to this page.
 */
#pragma warning disable 1591
[assembly: global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemAttribute(typeof(LabPortal.Web.Pages.Pages_Help), @"mvc.1.0.razor-page", @"/Pages/Help.cshtml")]

namespace LabPortal.Web.Pages
{
    #line hidden
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Mvc.TagHelpers;
    using Microsoft.AspNetCore.Razor.TagHelpers;
#nullable restore
    using LabPortal.Web;

    #line default
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Help.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_Help : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        #pragma warning disable 1998
        /// <summary>
        /// Nothing here is awaited, so the method runs synchronously. Output order matches call
        /// order, so each Write must stay between the two literal fragments whose sentence it
        /// completes.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // The layout can read this title from the shared view data.
            ViewData["Title"] = "Notes template";
            // Current is read once and kept. Every number below comes from that one object, so the
            // paragraphs show consistent values.
            var settings = Settings.Current;
            WriteLiteral("<p class=\"kicker\">Hyper-V Notes</p>\r\n<h1>VM description template</h1>\r\n<p class=\"lead\">Set this text in Hyper-V Manager → VM → Notes (or <code>Set-VM -Notes</code>). The host agent sends it to the portal on every inventory.</p>\r\n<div class=\"card\">\r\n<pre class=\"script\" style=\"margin:0\">");
            // Write, unlike WriteLiteral, HTML-encodes its string. The sample Notes text inside
            // the pre block is therefore shown as plain text, not parsed as markup.
            Write("Owner: name@calbetec.example\r\nDuration: 2026-12-31\r\nDescription: Short reason this VM exists");
            WriteLiteral("</pre>\r\n</div>\r\n<ul>\r\n    <li><strong>Owner</strong> — email that receives the expiry warning (if owner mail is enabled in Settings).</li>\r\n    <li><strong>Duration</strong> — last day the VM may stay on the host (<code>yyyy-MM-dd</code>).</li>\r\n    <li><strong>Description</strong> — short reason the VM exists.</li>\r\n</ul>\r\n<p>If Notes are empty or Duration is missing, the portal sets Duration to <strong>");
            // The same month count is written here and again two calls later. Both sentences, the
            // normal default and the fallback for a past date, then show one figure.
            Write(settings.DefaultDurationMonthsSafe);
            WriteLiteral(" month(s) from the Hyper-V creation date</strong> (or from the first time the portal sees the VM). If that date is already in the past, it uses today + ");
            Write(settings.DefaultDurationMonthsSafe);
            WriteLiteral(" month(s) so old undocumented VMs are not expired on the next inventory. The host agent writes that Duration back into Hyper-V Notes.</p>\r\n<p>If Owner is also empty, the host agent looks up Hyper-V-VMMS Operational event <strong>27311</strong> (VHDX created). When the disk path matches a VM and the event account is CALBETEC, the portal sets Owner to that user's AD mail. If the event account is not an CALBETEC domain account (for example SYSTEM), the portal pastes the account name as-is — no invented email. Description still has to be filled by a person.</p>\r\n<p>");
            // Starts a paragraph that walks the timeline after Duration: first the notice lead
            // days before it, then the days until Decom, then the purge days.
            Write(settings.ExpiryNoticeDaysSafe);
            WriteLiteral(" days before Duration the portal can email the owner and/or admin recipients (see Settings → Notifications). ");
            Write(settings.DecomAfterExpiryDaysSafe);
            WriteLiteral(" day(s) after Duration the VM becomes Decom; after ");
            Write(settings.DecomPurgeDaysSafe);
            WriteLiteral(" more days it is deleted from the host and marked Removed. Missing VMs with a leftover VHDX wait ");
            // The missing-disk grace period is separate from the Decom and purge counts above. It
            // applies only to VMs that are missing but still have a VHDX left.
            Write(settings.MissingDiskGraceDaysSafe);
            WriteLiteral(" days before the disk is deleted.</p>\r\n<p>Admins (and the VM owner) can click <strong>Extend</strong>, <strong>Edit Owner</strong>, or <strong>Edit Description</strong> on the VM list or details page. Select several VMs to set the same Owner or Description on all of them. The portal updates Notes immediately and the host agent writes the same text into Hyper-V Notes so the next inventory keeps it.</p>\r\n<p>VM configuration files must sit on the host default Virtual Machine path (or a subfolder), and VHDX files on the default Virtual Hard Disk path or a subfolder (<code>Get-VMHost</code>). Letter case does not matter. Anything outside those locations shows a path warning on the VM.</p>\r\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Each property marked for injection is filled by the framework after the page object is
        /// constructed. Settings is the only injected service this page's output reads.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::LabPortal.Web.Services.AppSettings Settings { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Pages_Help> Html { get; private set; }
        /// <summary>
        /// PageContext's view data is cast to the type for this page. The null-conditional returns
        /// null when no PageContext is set.
        /// </summary>
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_Help> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_Help>)PageContext?.ViewData;
        /// <summary>
        /// The model type is this page class itself, so Model returns whatever object the typed
        /// view data holds.
        /// </summary>
        public Pages_Help Model => ViewData.Model;
    }
}
#pragma warning restore 1591
