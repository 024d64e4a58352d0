namespace TorvoTia.LegacyApi.Contracts.Parity;

/// <summary>
/// Parity statusai, kuriuos turi skaityti ir DSL compiler, ir gateway.
/// </summary>
public enum ParityStatus
{
    /// <summary>
    /// Endpoint pilnai suderintas su legacy funkcija selected versijoje.
    /// </summary>
    Compatible,

    /// <summary>
    /// Redirect/deprecated endpoint kodo lygiu turi būti laikomas incompatible.
    /// </summary>
    Redirect,

    /// <summary>
    /// Neatitikimas patvirtintas ir palaikomas atskiru adapter kontraktu.
    /// </summary>
    AcceptedGap,

    /// <summary>
    /// Endpoint neitrauktas į VPS profilio parity scope.
    /// </summary>
    OutOfScope,

    /// <summary>
    /// Gateway stub grąžina fiktyvų sėkmės atsakymą – neleidžiamas production parity.
    /// </summary>
    Stub,

    /// <summary>
    /// Veikimas selected versijoje nepatvirtintas / dar nepadengtas testais.
    /// </summary>
    Unknown,
    Accepted,
    ExcludedByOwner,
    NotApplicable
}

/// <summary>
/// El-compile settings for intended application scope.
/// </summary>
public enum ParityScopeStatus
{
    /// <summary>
    /// InScope is the zero value, so an uninitialised ScopeStatus field reads as InScope rather
    /// than OutOfScope.
    /// </summary>
    InScope,
    OutOfScope
}

/// <summary>
/// <para>
/// Vienas legacy funkcijos parity įrašas. Viena funkcija gali turėti kelis įrašus pagal legacy versiją,
/// pvz. StockPrice: 13.0/13.1 compatible, 13.4/13.5 redirect, 13.x production parity reikia laikinai traktuoti
/// kaip SCHEMA_INCOMPATIBLE/FAIL_CLOSED.
/// </para>
/// <para>
/// Šis modelis skirtas DSL endpoint compiler'iui: jis pasako, ar funkcija iš viso įeina į profilį, kurios legacy
/// DB versijos ją patvirtino, ir ar jos POST operacijos endpoint registre turi būti laikomas incompatible.
/// </para>
/// </summary>
public sealed record ParityFunction(
    string FunctionId,
    string Area,
    string Title,
    string RequirementId,
    string CompetitorRef,
    string OperationId,
    string[] AlternateOperationIds,
    bool RequiresExternalEvidence,
    ParityAssessment[] Assessments);

/// <summary>
/// Įrašas reprezentuoja konkrečios DB versijos (ar jų rinkinio) commit-parity vertinimą.
/// </summary>
public sealed record ParityAssessment(
    LegacyDatabaseVersion[] TargetVersions,
    LegacyDatabaseVersion? DbVersion,

    // Positive & negative kriterijai patikrintiems ciklams.
    string? PositiveTestId,
    string? NegativeTestId,

    // Nurodomi įrodymo artefaktai (SQLite tikslui).
    string? EvidenceRef,

    // Testo ar žmogaus readouts sutampa legacy commit & riederis mašinos daryti diff'ą.
    string? SourceCommit,
    string? BuildSha,
    ParityStatus Status,

    string? Reason,
    string? ApprovalRef);

/// <summary>
/// Legacy DB versijos sužymėtos parity profiliai (OBDController / BackOffice / PartnerPortal).
/// </summary>
public sealed record ParityProfile(
    string ProfileId,
    LegacyDatabaseVersion[] TargetVersions,
    string[] FunctionIds,
    ParityScopeStatus ScopeStatus,
    string? ApprovalRef);

/// <summary>
/// Skaitomas kaip nutvirinis kontraktas. Dashboard generuojamas iš jo.
/// </summary>
public sealed record ParityVersionCoverage(
    string ProfileId,
    LegacyDatabaseVersion TargetVersion,
    int? RequiredFunctions,
    int? AcceptedFunctions)
{
    /// <summary>
    /// Complete only when RequiredFunctions is a positive number and AcceptedFunctions equals it
    /// exactly. A null or zero required count is never complete, so an empty profile cannot report
    /// full coverage. A null accepted count is also incomplete, because a lifted comparison with
    /// null is false. Acceptance above the required count is incomplete too: 12 required and 12
    /// accepted is complete, while 12 required and 13 accepted is not.
    /// </summary>
    public bool IsComplete => RequiredFunctions is > 0 && AcceptedFunctions == RequiredFunctions;
}
