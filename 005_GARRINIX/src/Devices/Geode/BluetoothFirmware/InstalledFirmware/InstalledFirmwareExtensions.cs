/*
 * Runs the three ways of populating firmware info in a fixed order (direct commands, external
 * lookup, Bluetooth bridge), checking the caller's predicate before the first and after each one
 * and stopping as soon as it returns true. Failures from the attempts are collected instead of
 * stopping the sequence, and they only surface if the predicate is still false at the end.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GARRINIX.Devices;
using GARRINIX.Devices.Geode.BluetoothFirmware.InstalledFirmware;

namespace GARRINIX.Devices.Geode.BluetoothFirmware.InstalledFirmware
{
    public static class InstalledFirmwareExtensions
    {
        public static async Task PopulateInfoUntilAsync(this IInstalledFirmware firmware, Func<Task<bool>> infoSufficientlyPopulatedFunc)
        {
            var exceptions = new List<Exception>();

            // Try to see if we're already done before doing any heavy lifting
            var infoPopulated = await infoSufficientlyPopulatedFunc();
            if (infoPopulated)
            {
                return;
            }

            // Attempt 1: Standard (AT+AB or JSI commands)
            await TryOrAppendExceptionAsync(firmware.PopulateInfoAsync, exceptions);

            infoPopulated = await infoSufficientlyPopulatedFunc();
            if (infoPopulated)
            {
                return;
            }

            // Attempt 2: External lookup
            await TryOrAppendExceptionAsync(firmware.PopulateInfoViaExternalSourceAsync, exceptions);

            infoPopulated = await infoSufficientlyPopulatedFunc();
            if (infoPopulated)
            {
                return;
            }

            // Attempt 3: Bluetooth bridge
            await TryOrAppendExceptionAsync(firmware.PopulateInfoViaBluetoothBridgeAsync, exceptions);

            infoPopulated = await infoSufficientlyPopulatedFunc();
            if (infoPopulated)
            {
                return;
            }

            // Example: if the external lookup and the bridge both throw and the predicate stays
            // false, two exceptions were collected and an AggregateException holding both is
            // thrown. With none the caller gets a generic Exception; with one, that exception is
            // rethrown.
            switch (exceptions.Count)
            {
                case 0:
                    throw new Exception("Failed to gather required information.");
                case 1:
                    throw exceptions[0];
                default:
                    throw new AggregateException("Failed to gather required information.", exceptions);
            }
        }

        /// <summary>
        /// Puts any exception from the attempt into the list, so the next attempt still runs.
        /// </summary>
        private static async Task TryOrAppendExceptionAsync(Func<Task> func, List<Exception> exceptions)
        {
            try
            {
                await func();
            }
            catch (Exception ex)
            {
                exceptions.Add(ex);
            }
        }
    }
}
