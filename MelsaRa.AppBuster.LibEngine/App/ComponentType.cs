namespace MelsaRa.AppBuster.LibEngine.App;

///<summary>What kind of component a package is, and which selection group it falls in; flags so that filters can combine them.</summary>
[Flags]
public enum ComponentType
{
    None = 0,
    DesktopApp = 1 << 0,
    AppX = 1 << 1,
    System = 1 << 2,
    Framework = 1 << 3,
    Hidden = 1 << 4,
    OrphanedApp = 1 << 5,
    OrphanedDesktopApp = 1 << 6,
    AppXRemnant = 1 << 7,
    DefectApp = 1 << 8,
    OrphanedRegistry = 1 << 9,
    OrphanedSetupKey = 1 << 10,
    OrphanedLocation = 1 << 11,
    DesktopBridge = 1 << 12,
    Driver = 1 << 13,
    Service = 1 << 14,
    WindowsFeature = 1 << 15,
    RecommendedToRemove = 1 << 16,
    OptionalChoice = 1 << 17,
    Safe = 1 << 18,
    HiddenFiltered = 1 << 19,

    // Other names for the same kinds.
    Program = DesktopApp,
    PE_DesktopApp = DesktopApp,
    Desktop = DesktopApp,
    StoreApp = AppX,
    MSIX = AppX,
    Windows = AppX,
    SystemApp = System,
    Defect = DefectApp,
    All = ~0
}

///<summary>What AppBuster recommends for a package.</summary>
[Flags]
public enum RecommendationType
{
    None = 0,
    Keep = 1 << 0,
    Optional = 1 << 1,
    RecommendedToRemove = 1 << 2
}

///<summary>Why a recommendation is given; each names a RecommendationReason_ text.</summary>
public enum RecommendationReason
{
    NoKnownReason,
    Telemetry,
    Promotion,
    Manufacturer,
    ManufacturerExtra,
    MediaExtension,
    OnlineService,
    DeveloperTool,
    EverydayApp,
    Extra,
    Discontinued,
    SharedComponent,
    SystemComponent,
    Framework,
    DesktopProgram
}

///<summary>Processor architecture of a Store package, as in its full name.</summary>
public enum PackagePlatform
{
    None,
    X86,
    X64,
    Arm,
    Arm64,
    Neutral
}
