/*
 * Tells static credentials apart from templates and their cached form.
 */
namespace Galdezo.Agent.BLL
{
    public enum CredentialType
    {
        Static,
        Template,
        TemplateCache
    }
}
