namespace TorvoTia.LegacyApi.Contracts;

public enum XlsxTemplateIssue
{
    InvalidRequest,
    InvalidTemplate
}
