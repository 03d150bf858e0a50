/*
 * Smooths a stream of finite samples with an exponential moving average, where alpha is the weight
 * of the newest sample; Reset makes the next sample start over.
 */
namespace QuavaNor.DraroDex.Application;

public sealed class ExponentialMovingAverageFilter
{
    private readonly double _alpha;
    private double? _value;

    public ExponentialMovingAverageFilter(double alpha)
    {
        if (!double.IsFinite(alpha) || alpha <= 0 || alpha > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(alpha), "Alpha must be in the (0, 1] range.");
        }

        _alpha = alpha;
    }

    public double Add(double sample)
    {
        if (!double.IsFinite(sample))
        {
            throw new ArgumentOutOfRangeException(nameof(sample), "Sample must be finite.");
        }

        // The first sample seeds the average unchanged. After that, with alpha 0.25, an average of
        // 10 and a sample of 18 give 0.25*18 + 0.75*10 = 12.
        _value = _value is null
            ? sample
            : (_alpha * sample) + ((1 - _alpha) * _value.Value);

        return _value.Value;
    }

    public void Reset()
    {
        _value = null;
    }
}
