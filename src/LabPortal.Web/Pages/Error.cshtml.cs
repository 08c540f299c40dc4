/*
 * Shows a generic error page for unhandled exceptions. When the exception handler recorded one, it
 * appends a timestamped entry with the request path and the full exception text to a shared log
 * file. It then swaps in a schema hint when the failure is a missing database column.
 */
using System.IO;
using LabPortal.Data;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace LabPortal.Web.Pages
{
    [AllowAnonymous]
    public class ErrorModel : PageModel
    {
        public string Message { get; private set; } = "Unexpected error.";

        public void OnGet()
        {
            var ex = HttpContext.Features.Get<IExceptionHandlerPathFeature>()?.Error;
            // A direct visit with no recorded exception keeps the default message and writes
            // nothing to the log.
            if (ex == null)
            {
                return;
            }

            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LabPortal");
                Directory.CreateDirectory(dir);
                var log = Path.Combine(dir, "error.txt");
                System.IO.File.AppendAllText(log, DateTime.Now.ToString("o") + " " + Request.Path + Environment.NewLine + ex + Environment.NewLine);
            }
            catch
            {
            }

            if (Seed.IsMissingRequiredColumn(ex))
            {
                Message = "Database is missing VM columns (uptime / Removed / Decom). Restart the IIS app pool, or run labportal-IIS\\dodaj-lifecycle.sql against LabPortal in SSMS.";
            }
        }
    }
}
