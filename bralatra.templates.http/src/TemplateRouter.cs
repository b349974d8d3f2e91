/*
 * Answers HTTP requests by rendering a template chosen from the request path. Route looks the
 * template up in TemplateSource, falling back to DefaultTemplatePath, and renders it into a new
 * response's content writer. Before rendering, the request and response are exposed to the
 * template as script objects, and OnPrepareRenderContext subscribers get the render context.
 */
namespace bralatra.templates.http
{
    using bralatra.http;
    using bralatra.http.router;
    using bralatra.templates.html;
    using System;

    public class TemplateRouter : IHttpRouter
    {
        public ITemplateSource TemplateSource { get; }
        public string DefaultTemplatePath { get; set; } = null;

        /// <summary>
        /// Raised once per matched request, after "request" and "response" are set and before
        /// rendering, so handlers can add script objects.
        /// </summary>
        public event PrepareRenderContext OnPrepareRenderContext;
        public TemplateRouter(ITemplateSource templateSource)
        {
            TemplateSource = templateSource;
        }

        public HttpResponse Route(HttpRoutingContext routingContext, HttpRequest httpRequest)
        {
            // Drops the path's first character, so "/index.html" becomes "index.html"; an empty
            // path uses DefaultTemplatePath.
            String templatePath = routingContext.Path.Length>0 ? routingContext.Path.Substring(1) : DefaultTemplatePath;
            Console.WriteLine("... {0}", templatePath);
            TemplateDocument templateDocument = TemplateSource.GetTemplateByPath(templatePath);
            // An unmatched path falls back to the default template when one is set.
            if (DefaultTemplatePath != null && templateDocument == null)
                templateDocument = TemplateSource.GetTemplateByPath(DefaultTemplatePath);
            // Returning null means this router produces no response for the request.
            if (templateDocument == null)
                return null;
            HttpResponse httpResponse = new HttpResponse(httpRequest);
            RenderContext renderContext = new RenderContext(httpResponse.ContentWriter, TemplateSource);
            renderContext.SetScriptObject("request", httpRequest);
            renderContext.SetScriptObject("response", httpResponse);
            OnPrepareRenderContext?.Invoke(this, templateDocument, renderContext);
            templateDocument.RenderTemplate(renderContext, false);

            return httpResponse;
        }

    }

    public delegate void PrepareRenderContext(TemplateRouter templateRouter, TemplateDocument templateDocument, RenderContext renderContext);
}
