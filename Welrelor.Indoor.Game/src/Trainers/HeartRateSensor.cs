/*
 * Connects to a heart-rate strap over a BLE transport and raises Beat for each heart rate parsed
 * from its measurement notifications. Beats arrive only after ConnectAsync has subscribed, and
 * Disconnect closes the link by the same device id.
 */
using System;
using System.Threading.Tasks;
using Welrelor.Indoor.Platform;

namespace Welrelor.Indoor.Game.Trainers
{
    /// <summary>
    /// Standalone heart-rate strap, for riding without a power trainer.
    /// </summary>
    public sealed class HeartRateSensor
    {
        readonly IBleTransport transport;
        readonly BleDevice device;

        public HeartRateSensor(IBleTransport transport, BleDevice device)
        {
            this.transport = transport;
            this.device = device;
        }

        public string Name => device.Name;
        public BleDevice Device => device;

        public event Action<int> Beat;

        public async Task ConnectAsync()
        {
            await transport.ConnectAsync(device.Id);
            await transport.SubscribeAsync(device.Id, Sensors.HeartRate, Sensors.HeartRateMeasurement, value =>
            {
                var hr = Sensors.ParseHeartRate(value);
                // A null result from a short packet and a zero reading are both dropped, so
                // listeners only ever receive positive bpm.
                if (hr is > 0) Beat?.Invoke(hr.Value);
            });
        }

        public void Disconnect() => transport.Disconnect(device.Id);
    }
}
