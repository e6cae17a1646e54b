/*
 * Defines the job contract that converters implement; the idle check and the background step are
 * optional members whose defaults do nothing.
 */
namespace BigConvWorker.Converters;

/// <summary>
/// 변환기 한 종류의 계약.
/// </summary>
public interface IConverter
{
    bool Convert(WorkerJobArgs args, out ServerJobResult result);

    /// <summary>유휴 시간 경과를 점검할 기회. 기본 구현은 아무것도 하지 않는다.</summary>
    void CheckIdleTimeout() { }

    /// <summary>유휴 시 백그라운드 작업 한 단계. 할 일이 없으면 false(기본).</summary>
    bool BackgroundStep() => false;
}
