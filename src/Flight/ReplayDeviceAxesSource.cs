/*
 * Plays back a fixed list of recorded device reads: Begin loads them into a queue, each Read
 * dequeues the next one, and End checks that the session consumed them all. With dropped set,
 * running out makes Read return DeviceAxesSnapshot.Empty instead of throwing, and End tolerates
 * leftover reads. Only one Begin may be active until End or Dispose clears the queue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ValdaTec.Sim;

namespace ValdaTec.Flight;

// Device capture source that plays prerecorded HID reads.
internal sealed class ReplayDeviceAxesSource : IDeviceAxesSource
{
    Queue<DeviceAxesSnapshot>? _reads;
    bool _dropped;

    // dropped=true grants unconsumed tail reads (live HID queue drop semantics)
    public void Begin(IReadOnlyList<DeviceAxesSnapshot> reads, bool dropped = false)
    {
        if (_reads != null) throw new InvalidOperationException("Device replay input already active");
        // A null list becomes an empty queue, so any Read then throws unless dropped is set.
        _reads = new Queue<DeviceAxesSnapshot>(reads ?? Array.Empty<DeviceAxesSnapshot>());
        _dropped = dropped;
    }

    public DeviceAxesSnapshot Read()
    {
        if (_reads == null) throw new InvalidDataException("Missing recorded HID read");
        if (_reads.TryDequeue(out var r)) return r;
        if (_dropped) return DeviceAxesSnapshot.Empty;
        throw new InvalidDataException("Missing recorded HID read");
    }

    public void End()
    {
        if (_reads == null) throw new InvalidOperationException("No device replay input");
        if (_reads.Count > 0 && !_dropped) throw new InvalidDataException("Unconsumed recorded HID read");
        _reads = null;
        _dropped = false;
    }

    public void Dispose() => _reads = null;
}
