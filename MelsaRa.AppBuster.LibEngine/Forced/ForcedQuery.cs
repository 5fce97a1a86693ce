namespace MelsaRa.AppBuster.LibEngine.Forced;

public class ForcedQuery { }
public class ForcedFinding { }
public enum ForcedFindingKind { }
public class ForcedSearchResult { }
public class ForcedRemovalResult { }
public enum ForcedQueryProblem { }
public class FileLockedByAtLeastOneProcessException : Exception { }
