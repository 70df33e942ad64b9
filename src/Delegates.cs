/*
 * Declares delegates: one that picks a certificate chain for a URI from candidate chains, sync and
 * async callbacks returning an int for a buffer segment, and a one-argument converter.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

public delegate CertificateChain ExpressionTransform(CertificateUri uri, IList<CertificateChain> chains);

internal delegate int BufferCallbackSync<T>(ArraySegment<T> segment);

internal delegate Task<int> BufferCallbackAsync<T>(ArraySegment<T> segment);

internal delegate int BufferCallbackSyncAlt<T>(ArraySegment<T> segment);

internal delegate Task<int> BufferCallbackAsyncAlt<T>(ArraySegment<T> segment);

internal delegate TOutput Converter2<TInput, TOutput>(TInput input);
