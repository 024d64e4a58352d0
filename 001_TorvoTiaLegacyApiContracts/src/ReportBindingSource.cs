/*
 * Three members: CalculatedField is 0 and the default, Field 1, Parameter 2.
 */
namespace TorvoTia.LegacyApi.Contracts;

public enum ReportBindingSource
{
    CalculatedField,
    Field,
    Parameter
}
