/*
 * Carries one keyed result in one of two shapes: a sequence in Outputs with IsFinal false, or a
 * single Current value with IsFinal true and Outputs null. Both constructors set HasOutputs, so it
 * is false only in a default instance.
 */
using System;
using System.Collections.Generic;

internal struct OutputBatch<TKey, TOutput>
{
    [SensitiveData]
    private IEnumerable<TOutput> _outputs;
    [SensitiveData]
    private TKey _key;
    [SensitiveData]
    private bool _hasOutputs;
    [SensitiveData]
    private bool _isFinal;
    [SensitiveData]
    private TOutput _current;

    public OutputBatch(TKey key, IEnumerable<TOutput> outputs)
    {
        if (outputs == null) throw new ArgumentNullException("outputs");

        _key = key;
        _outputs = outputs;
        _hasOutputs = true;
        _isFinal = false;
        // Current is unused in this form; IsFinal false tells readers to enumerate Outputs
        // instead.
        _current = default(TOutput);
    }

    public OutputBatch(TKey key, TOutput current)
    {
        _key = key;
        _current = current;
        _hasOutputs = true;
        _isFinal = true;
        _outputs = null;
    }

    public bool IsFinal
    {
        get { return _isFinal; }
    }

    public TOutput Current
    {
        get { return _current; }
    }

    public IEnumerable<TOutput> Outputs
    {
        get { return _outputs; }
    }

    public TKey Key
    {
        get { return _key; }
    }

    public bool HasOutputs
    {
        get { return _hasOutputs; }
    }
}
