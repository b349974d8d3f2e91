/*
 * Contract for finding a Template from a path string.
 */
namespace bralatra.templates
{
    public interface TemplateProvider
    {
        Template FindTemplate(string templatePath);
    }
}
