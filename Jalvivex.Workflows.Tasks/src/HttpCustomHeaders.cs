/*
 * HTTP headers handed from one task to another, e.g. from CreateAuthenticationHeadersTask to
 * DownloadFileTask: each header name maps to its values.
 */
using System.Collections.Generic;

namespace Jalvivex.Workflows.Tasks
{
    public class HttpCustomHeaders
    {
        public Dictionary<string, string[]> Headers { get; set; } = new();
    }
}
