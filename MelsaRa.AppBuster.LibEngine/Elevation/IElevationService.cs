namespace MelsaRa.AppBuster.LibEngine.Elevation;

///<summary>Runs commands that need administrator rights in the elevated broker.</summary>
public interface IElevationService
{
    ///<exception cref="ElevationDeclinedException">The UAC prompt was declined.</exception>
    Task<ResultResponse> ExecuteAsync(ElevationCommand command, IProgress<string>? progress = null, CancellationToken token = default);
}
