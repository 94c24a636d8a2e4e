using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace SYRETOR
{
public partial class MainWindow : Window
{
    // ===================== BATERIA BLUETOOTH (GATT) ====================

    // Battery Level Status (0x2BED) has no named constant in GattCharacteristicUuids.
    private static readonly Guid BatteryLevelStatusUuid = BluetoothUuidHelper.FromShortId(0x2BED);

    private readonly TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> batteryValueChangedHandler;
    private readonly TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> batteryLevelStatusValueChangedHandler;

    private BluetoothLEDevice? bateriaBleDispositivo;
    private GattCharacteristic? bateriaBleNivel;
    private GattCharacteristic? bateriaBleEstado;

    /// <summary>
    /// Runs on the UI thread until the real exit. Every 5 s it finds the paired macropad when it
    /// has none, then reads Battery Level and Battery Level Status again, so the battery comes
    /// back after AtualizarEstadoBle(false) cleared it. Any failure drops the device and the next
    /// pass starts over; nothing is ever shown to the user.
    /// </summary>
    private async Task LerBateriaXiaoContinuamenteAsync()
    {
        void Soltar()
        {
            // The old handlers are removed before the references go, so a re-subscription never
            // leaves two handlers on one characteristic.
            if (bateriaBleNivel is not null) bateriaBleNivel.ValueChanged -= batteryValueChangedHandler;
            if (bateriaBleEstado is not null) bateriaBleEstado.ValueChanged -= batteryLevelStatusValueChangedHandler;
            bateriaBleDispositivo?.Dispose();
            bateriaBleDispositivo = null;
            bateriaBleNivel = null;
            bateriaBleEstado = null;
        }

        async Task Subscrever(GattCharacteristic c, TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> h)
        {
            c.ValueChanged -= h;
            c.ValueChanged += h;
            await c.WriteClientCharacteristicConfigurationDescriptorAsync(
                c.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify)
                    ? GattClientCharacteristicConfigurationDescriptorValue.Notify
                    : GattClientCharacteristicConfigurationDescriptorValue.Indicate);
        }

        while (!permitirEncerramento && !Dispatcher.HasShutdownStarted)
        {
            try
            {
                if (bateriaBleNivel is null)
                {
                    // Only paired devices named as the macropad; other Bluetooth devices with a
                    // battery (mice, headsets) are left alone.
                    DeviceInformationCollection pares = await DeviceInformation.FindAllAsync(
                        BluetoothLEDevice.GetDeviceSelectorFromPairingState(true));

                    foreach (DeviceInformation par in pares.Where(p =>
                        p.Name.Contains("IXVIVIA", StringComparison.OrdinalIgnoreCase) ||
                        p.Name.Contains("MACROPAD", StringComparison.OrdinalIgnoreCase)))
                    {
                        BluetoothLEDevice? dispositivo = await BluetoothLEDevice.FromIdAsync(par.Id);

                        if (dispositivo is null)
                        {
                            continue;
                        }

                        GattDeviceServicesResult servicos = await dispositivo.GetGattServicesForUuidAsync(
                            GattServiceUuids.Battery, BluetoothCacheMode.Uncached);
                        GattDeviceService? servico = servicos.Status == GattCommunicationStatus.Success
                            ? servicos.Services.FirstOrDefault()
                            : null;
                        GattCharacteristicsResult? nivel = servico is null ? null
                            : await servico.GetCharacteristicsForUuidAsync(GattCharacteristicUuids.BatteryLevel, BluetoothCacheMode.Uncached);

                        if (servico is null || nivel is null || nivel.Status != GattCommunicationStatus.Success || nivel.Characteristics.Count == 0)
                        {
                            dispositivo.Dispose();
                            continue;
                        }

                        GattCharacteristicsResult estado = await servico.GetCharacteristicsForUuidAsync(
                            BatteryLevelStatusUuid, BluetoothCacheMode.Uncached);

                        bateriaBleDispositivo = dispositivo;
                        bateriaBleNivel = nivel.Characteristics[0];
                        bateriaBleEstado = estado.Status == GattCommunicationStatus.Success
                            ? estado.Characteristics.FirstOrDefault()
                            : null;

                        await Subscrever(bateriaBleNivel, batteryValueChangedHandler);

                        if (bateriaBleEstado is not null)
                        {
                            await Subscrever(bateriaBleEstado, batteryLevelStatusValueChangedHandler);
                        }

                        break;
                    }
                }

                if (bateriaBleNivel is not null)
                {
                    GattReadResult leitura = await bateriaBleNivel.ReadValueAsync(BluetoothCacheMode.Uncached);

                    if (leitura.Status != GattCommunicationStatus.Success || leitura.Value is null || leitura.Value.Length < 1)
                    {
                        // Out of range or switched off: look for it again on the next pass.
                        Soltar();
                    }
                    else
                    {
                        AtualizarBateria(DataReader.FromBuffer(leitura.Value).ReadByte());
                        bateriaPresente = true;

                        if (bateriaBleEstado is not null)
                        {
                            GattReadResult estado = await bateriaBleEstado.ReadValueAsync(BluetoothCacheMode.Uncached);

                            if (estado.Status == GattCommunicationStatus.Success && estado.Value is not null)
                            {
                                AplicarEstadoBateriaBle(estado.Value);
                            }
                        }

                        AtualizarVisibilidadeLigacoes();
                    }
                }
            }
            catch (Exception)
            {
                // Nunca expõe erro técnico na interface
                Soltar();
            }

            await Task.Delay(5000);
        }

        Soltar();
    }

    private void BatteryCharacteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
    {
        try
        {
            if (args.CharacteristicValue is null || args.CharacteristicValue.Length < 1)
            {
                return;
            }

            // Battery Level is one byte, 0..100; AtualizarBateria clamps anything beyond.
            AtualizarBateria(DataReader.FromBuffer(args.CharacteristicValue).ReadByte());
            bateriaPresente = true;

            Dispatcher.BeginInvoke(new Action(AtualizarVisibilidadeLigacoes));
        }
        catch (Exception)
        {
            // Sem ruído visual
        }
    }

    private void BatteryLevelStatusCharacteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
    {
        try
        {
            if (args.CharacteristicValue is null)
            {
                return;
            }

            AplicarEstadoBateriaBle(args.CharacteristicValue);

            Dispatcher.BeginInvoke(new Action(AtualizarVisibilidadeLigacoes));
        }
        catch (Exception)
        {
            // Sem ruído visual
        }
    }

    /// <summary>
    /// Battery Level Status: byte 0 flags, bytes 1-2 the power state (little-endian). Bits 1-2 are
    /// the wired external power (0 no, 1 yes, 2 unknown), bits 3-4 the wireless one, bits 5-6 the
    /// charge state (1 charging). On external power the macropad is on its cable, so BLE is
    /// blocked and dropped; ProcessarRelatorioBle only marks BLE once the state is known and free
    /// of external power. An unknown state keeps the last block.
    /// </summary>
    private void AplicarEstadoBateriaBle(IBuffer valor)
    {
        if (valor.Length < 3)
        {
            return;
        }

        byte[] dados = new byte[valor.Length];
        DataReader.FromBuffer(valor).ReadBytes(dados);

        int estado = dados[1] | (dados[2] << 8);
        int comFio = (estado >> 1) & 3;
        int semFio = (estado >> 3) & 3;

        alimentacaoExternaLigada = comFio == 1 || semFio == 1;
        estadoAlimentacaoConhecido = alimentacaoExternaLigada || (comFio == 0 && semFio == 0);
        bateriaCarregando = ((estado >> 5) & 3) == 1;

        if (alimentacaoExternaLigada)
        {
            bloquearBlePorAlimentacaoExterna = true;

            if (bleLigado)
            {
                AtualizarEstadoBle(false);
            }
        }
        else if (estadoAlimentacaoConhecido)
        {
            bloquearBlePorAlimentacaoExterna = false;
            bleConfirmadoSemAlimentacaoExterna = bleLigado;
        }
    }
}

}
