/*
 * Binds one DirectShow video input device by its enumeration position. It then reads or writes its
 * image controls through IAMVideoProcAmp and IAMCameraControl, or opens the driver's own settings
 * dialog. Each public entry point follows the same path: check for Windows, bind the filter with
 * TryBindDevice, do its work, rebuild a snapshot with ReadBoundFilter, and release the filter in a
 * finally block. Native dialogs are tried in a fixed order, and the first one that opens ends the
 * search. COM, cast and invalid-operation failures become an empty snapshot carrying a Portuguese
 * message instead of an exception.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using OblaVo.Capture.Contracts;

namespace OblaVo.CaptureHost;

/// <summary>
/// Reads and applies driver-owned DirectShow video controls for the selected input device. This must
/// never capture or rename the external device; it only binds the exact selected capture filter for
/// its bounded SET/GET request and releases every COM reference before returning.
/// </summary>
internal static class DirectShowCameraPropertyController
{
    /// <summary>
    /// HRESULT success codes. The COM interfaces below are declared with PreserveSig, so callers
    /// compare the returned ints against these instead of catching exceptions. S_FALSE (1) is a
    /// non-error "no" answer, distinct from S_OK.
    /// </summary>
    private const int SOk = 0;
    private const int SFalse = 1;
    /// <summary>
    /// Video-for-Windows capture window messages are offsets from WM_USER; for example,
    /// WmCapDriverConnect is 0x0400 + 10 = 0x040A.
    /// </summary>
    private const int WmUser = 0x0400;
    private const int WmCapDriverConnect = WmUser + 10;
    private const int WmCapDriverDisconnect = WmUser + 11;
    private const int WmCapDlgVideoFormat = WmUser + 41;
    private const int WmCapDlgVideoSource = WmUser + 42;
    private const int WmCapDlgVideoDisplay = WmUser + 43;
    /// <summary>
    /// Window style passed to capCreateCaptureWindow; it does not include WS_VISIBLE.
    /// </summary>
    private const int WsPopup = unchecked((int)0x80000000);
    /// <summary>
    /// RPC_E_CHANGED_MODE from OleInitialize. TryShowDirectShowPropertyPages treats it as usable
    /// but must not call OleUninitialize for it.
    /// </summary>
    private const int OleRpcModeChanged = unchecked((int)0x80010106);
    /// <summary>
    /// Category and class identifiers used by TryBindDevice and ReadFriendlyName.
    /// PropertyBagInterface holds the same GUID as the IPropertyBag declaration below and is passed
    /// to BindToStorage by reference.
    /// </summary>
    private static readonly Guid VideoInputDeviceCategory = new("860BB310-5D01-11D0-BD3B-00A0C911CE86");
    private static readonly Guid PropertyBagInterface = new("55272A00-42CB-11CE-8135-00AA004BB851");
    private static readonly Guid SystemDeviceEnumerator = new("62BE5D10-60EB-11D0-BD3B-00A0C911CE86");
    private static readonly Guid BaseFilterInterface = new("56A86895-0AD4-11CE-B03A-0020AF0BA770");

    /// <summary>
    /// The order of this table sets the order of controls in every snapshot's Controls list. Key is
    /// the name used with CameraImageAdjustmentValues, and Label is the shown text. ColorEnable
    /// exists in the enum but is not listed, so it is never read or set.
    /// </summary>
    private static readonly ProcAmpControlDefinition[] ProcAmpControls =
    [
        new("brightness", "Brilho", VideoProcAmpProperty.Brightness),
        new("contrast", "Contraste", VideoProcAmpProperty.Contrast),
        new("hue", "Matiz", VideoProcAmpProperty.Hue),
        new("saturation", "Saturação", VideoProcAmpProperty.Saturation),
        new("sharpness", "Nitidez", VideoProcAmpProperty.Sharpness),
        new("gamma", "Gama", VideoProcAmpProperty.Gamma),
        new("whiteBalance", "Balanço de branco", VideoProcAmpProperty.WhiteBalance),
        new("backlightCompensation", "Compensação de luz", VideoProcAmpProperty.BacklightCompensation),
        new("gain", "Ganho", VideoProcAmpProperty.Gain)
    ];

    /// <summary>
    /// Only these three IAMCameraControl properties are read or applied; Pan, Tilt, Roll and Iris
    /// are never touched.
    /// </summary>
    private static readonly CameraControlDefinition[] CameraControls =
    [
        new("exposure", "Exposição", CameraControlProperty.Exposure),
        new("focus", "Foco", CameraControlProperty.Focus),
        new("zoom", "Zoom", CameraControlProperty.Zoom)
    ];

    /// <summary>
    /// Dialog identifiers passed to IAMVfwCaptureDialogs.HasDialog and ShowDialog, tried in this
    /// order: source, format, display.
    /// </summary>
    private static readonly NativeDriverDialogCandidate[] VfwDialogCandidates =
    [
        new(1, "Fonte do vídeo"),
        new(2, "Formato do vídeo"),
        new(4, "Exibição do vídeo")
    ];

    // Legacy Video-for-Windows capture windows expose the driver dialogs as window messages.
    private static readonly NativeDriverDialogCandidate[] LegacyVfwDialogCandidates =
    [
        new(WmCapDlgVideoSource, "Fonte do vídeo"),
        new(WmCapDlgVideoFormat, "Formato do vídeo"),
        new(WmCapDlgVideoDisplay, "Exibição do vídeo")
    ];

    /// <summary>
    /// OleCreatePropertyFrame hosts OLE property pages on this thread. Each successful
    /// OleInitialize is balanced by OleUninitialize in the same method.
    /// </summary>
    [DllImport("ole32.dll", ExactSpelling = true)]
    private static extern int OleInitialize(nint reserved);

    [DllImport("ole32.dll", ExactSpelling = true)]
    private static extern void OleUninitialize();

    /// <summary>
    /// Shows a modal property frame for the given objects and page CLSIDs, and returns only after
    /// the user closes the frame.
    /// </summary>
    [DllImport("oleaut32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int OleCreatePropertyFrame(nint owner, int x, int y,
        [MarshalAs(UnmanagedType.LPWStr)] string caption, int objectCount,
        [In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.IUnknown)] object[] objects,
        int pageCount, nint pageClassIds, int localeId, int reserved, nint reservedPointer);

    /// <summary>
    /// Creates the legacy VfW capture window. A missing DLL or entry point surfaces as a managed
    /// exception, which TryShowLegacyVfwCaptureWindow catches.
    /// </summary>
    [DllImport("avicap32.dll", EntryPoint = "capCreateCaptureWindowW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint capCreateCaptureWindow(string windowName, int style, int x, int y,
        int width, int height, nint parentWindow, int identifier);

    /// <summary>
    /// Used both to connect and disconnect the VfW driver and to open its dialogs. The capture
    /// messages return nonzero on success and zero on failure.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessageW", ExactSpelling = true, SetLastError = true)]
    private static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);

    [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
    private static extern bool DestroyWindow(nint window);

    /// <summary>
    /// Returns the driver's current values with an empty AppliedValues. A non-Windows host, an
    /// unbindable index and the caught COM failures all yield a snapshot with no controls and a
    /// reason in Message.
    /// </summary>
    public static CameraImageSettingsSnapshot Read(int deviceIndex, string deviceName)
    {
        if (!OperatingSystem.IsWindows())
            return Empty(deviceIndex, deviceName, "Ajustes da câmera disponíveis somente no Windows.");

        // Declared outside the try so the finally block can release it on every path.
        object? boundFilter = null;
        try
        {
            if (!TryBindDevice(deviceIndex, out boundFilter!, out var windowsDeviceName, out var unavailableReason))
                return Empty(deviceIndex, deviceName, unavailableReason);
            if (boundFilter is null)
                return Empty(deviceIndex, deviceName, "O driver da placa USB não pôde ser aberto para ajustes de imagem.");

            // SelectDeviceName prefers the FriendlyName read from Windows and falls back to the
            // caller's name only when that is blank.
            return ReadBoundFilter(boundFilter, deviceIndex, SelectDeviceName(windowsDeviceName, deviceName),
                new CameraImageAdjustmentValues(), "Ajustes carregados do driver da placa.");
        }
        catch (Exception exception) when (exception is COMException or InvalidCastException or InvalidOperationException)
        {
            // Only these three exception types are caught. An HRESULT that
            // Marshal.ThrowExceptionForHR maps to another type, such as ArgumentException,
            // propagates to the caller.
            return Empty(deviceIndex, deviceName, "Esta placa não liberou ajustes manuais de imagem para o OblaVo.");
        }
        finally
        {
            // ReleaseComObject ignores null, so this is harmless when binding never produced a
            // filter.
            ReleaseComObject(boundFilter);
        }
    }

    /// <summary>
    /// Only keys present in the request are sent. Each value is clamped and snapped to the
    /// control's step before Set, and only values the driver accepts with S_OK are recorded in
    /// AppliedValues. The returned snapshot re-reads every control, so CurrentValues shows what the
    /// driver holds after the writes.
    /// </summary>
    public static CameraImageSettingsSnapshot Apply(int deviceIndex, string deviceName, CameraImageAdjustmentValues requested)
    {
        if (!OperatingSystem.IsWindows())
            return Empty(deviceIndex, deviceName, "Ajustes da câmera disponíveis somente no Windows.");

        // A null request is treated as empty, and an empty request becomes a plain Read, so
        // nothing is written.
        var requestedValues = requested ?? new CameraImageAdjustmentValues();
        if (requestedValues.IsEmpty) return Read(deviceIndex, deviceName);

        object? boundFilter = null;
        try
        {
            if (!TryBindDevice(deviceIndex, out boundFilter!, out var windowsDeviceName, out var unavailableReason))
                return Empty(deviceIndex, deviceName, unavailableReason);
            if (boundFilter is null)
                return Empty(deviceIndex, deviceName, "O driver da placa USB não pôde ser aberto para ajustes de imagem.");

            var appliedValues = new CameraImageAdjustmentValues();
            if (boundFilter is IAMVideoProcAmp procAmp)
            {
                foreach (var definition in ProcAmpControls)
                {
                    // Skips keys for which the request carries no value.
                    if (requestedValues.GetValue(definition.Key) is not { } requestedValue) continue;
                    // Re-reading the range gives the bounds and step used for clamping. A control
                    // whose range query fails is skipped and not reported as applied.
                    if (!TryReadProcAmpControl(procAmp, definition, out var supportedControl)) continue;
                    // Example: a request of 300 on a 0..255 range with step 1 sends 255, and 255
                    // is what is recorded as applied.
                    var clampedValue = ClampToControl(requestedValue, supportedControl);
                    // Writing with the Manual flag takes the control out of automatic mode. A
                    // non-S_OK result leaves that key out of AppliedValues without stopping the
                    // loop.
                    if (procAmp.Set(definition.Property, clampedValue, VideoProcAmpFlags.Manual) != SOk) continue;
                    appliedValues = appliedValues.WithValue(definition.Key, clampedValue);
                }
            }

            // A filter can implement both interfaces, so this is a separate check rather than an
            // else branch.
            if (boundFilter is IAMCameraControl cameraControl)
            {
                foreach (var definition in CameraControls)
                {
                    if (requestedValues.GetValue(definition.Key) is not { } requestedValue) continue;
                    if (!TryReadCameraControl(cameraControl, definition, out var supportedControl)) continue;
                    var clampedValue = ClampToControl(requestedValue, supportedControl);
                    if (cameraControl.Set(definition.Property, clampedValue, CameraControlFlags.Manual) != SOk) continue;
                    appliedValues = appliedValues.WithValue(definition.Key, clampedValue);
                }
            }

            // When nothing was accepted, the message says the preset stays saved for the next
            // opening. ReadBoundFilter still replaces either message when the driver exposes no
            // controls at all.
            return ReadBoundFilter(boundFilter, deviceIndex, SelectDeviceName(windowsDeviceName, deviceName), appliedValues,
                appliedValues.IsEmpty
                    ? "Este driver não aceitou ajuste manual agora. O preset foi preservado para a próxima abertura."
                    : "Ajustes aplicados no driver da placa.");
        }
        catch (Exception exception) when (exception is COMException or InvalidCastException or InvalidOperationException)
        {
            return Empty(deviceIndex, deviceName, "Não foi possível aplicar os ajustes agora. O preset fica salvo para a próxima abertura.");
        }
        finally
        {
            ReleaseComObject(boundFilter);
        }
    }

    /// <summary>
    /// Opens the selected input device's own native settings dialog, trying DirectShow property pages,
    /// then VfW capture dialogs, then a legacy VfW capture window. Every driver-owned modal dialog
    /// returns before this method returns; the fresh snapshot then carries the values the driver reports.
    /// </summary>
    public static CameraImageSettingsSnapshot ShowNativeDriverSettings(int deviceIndex, string deviceName, long ownerWindowHandle)
    {
        if (!OperatingSystem.IsWindows())
            return Empty(deviceIndex, deviceName, "Ajustes nativos do driver disponíveis somente no Windows.");

        object? boundFilter = null;
        try
        {
            if (!TryBindDevice(deviceIndex, out boundFilter!, out var windowsDeviceName, out var unavailableReason))
                return Empty(deviceIndex, deviceName, unavailableReason);
            if (boundFilter is null)
                return Empty(deviceIndex, deviceName, "O driver da fonte de vídeo não pôde ser aberto para ajustes.");

            var selectedDeviceName = SelectDeviceName(windowsDeviceName, deviceName);
            // A handle of zero or below becomes nint.Zero, so the dialogs open without an owner
            // window.
            var ownerWindow = ownerWindowHandle > 0 ? new nint(ownerWindowHandle) : nint.Zero;
            var dialogName = string.Empty;
            var dialogUnavailableReason = string.Empty;
            // The short-circuit order is the fallback chain. The shared out variables are
            // overwritten by each attempt that runs, so when all fail, the reason shown comes from
            // the last attempt, the legacy window.
            var opened = TryShowDirectShowPropertyPages(boundFilter, selectedDeviceName, ownerWindow, out dialogName, out dialogUnavailableReason)
                || TryShowVfwCaptureDialog(boundFilter, ownerWindow, out dialogName, out dialogUnavailableReason)
                || TryShowLegacyVfwCaptureWindow(deviceIndex, ownerWindow, out dialogName, out dialogUnavailableReason);
            if (!opened)
            {
                return Empty(
                    deviceIndex,
                    selectedDeviceName,
                    string.IsNullOrWhiteSpace(dialogUnavailableReason)
                        ? "Este driver não forneceu uma janela nativa de ajuste para o OblaVo."
                        : dialogUnavailableReason);
            }

            // The modal dialogs have closed by this point, so reading again picks up changes the
            // user made in the driver's own UI.
            var snapshot = ReadBoundFilter(
                boundFilter,
                deviceIndex,
                selectedDeviceName,
                new CameraImageAdjustmentValues(),
                $"Ajustes nativos do driver ({dialogName}) fechados. Valores atuais carregados.");
            // The with expression replaces ReadBoundFilter's message in both cases, including its
            // "no controls" text. It picks "ready to save" when controls were read, and otherwise
            // a note that the driver may keep the values in Windows itself.
            return snapshot with
            {
                Message = snapshot.Controls.Count > 0
                    ? $"Ajustes nativos do driver ({dialogName}) fechados. Valores atuais carregados e prontos para salvar."
                    : $"Ajustes nativos do driver ({dialogName}) fechados. Se o driver salvar os valores no Windows, o OblaVo usará esses ajustes ao abrir esta fonte."
            };
        }
        catch (Exception exception) when (exception is COMException or InvalidCastException or InvalidOperationException)
        {
            return Empty(deviceIndex, deviceName, "Não foi possível abrir os ajustes nativos desta fonte de vídeo.");
        }
        finally
        {
            ReleaseComObject(boundFilter);
        }
    }

    /// <summary>
    /// Builds a snapshot by querying every listed control on whichever of the two interfaces the
    /// filter implements. Controls whose range query fails are omitted, so Controls and
    /// CurrentValues contain only supported keys. applied is passed through unchanged, and
    /// successMessage is used only when at least one control was read.
    /// </summary>
    private static CameraImageSettingsSnapshot ReadBoundFilter(object filterObject, int deviceIndex, string deviceName,
        CameraImageAdjustmentValues applied, string successMessage)
    {
        var controls = new List<CameraImageControlInfo>();
        var current = new CameraImageAdjustmentValues();
        if (filterObject is IAMVideoProcAmp procAmp)
        {
            foreach (var definition in ProcAmpControls)
            {
                if (!TryReadProcAmpControl(procAmp, definition, out var info)) continue;
                controls.Add(info);
                current = current.WithValue(definition.Key, info.CurrentValue);
            }
        }

        if (filterObject is IAMCameraControl cameraControl)
        {
            foreach (var definition in CameraControls)
            {
                if (!TryReadCameraControl(cameraControl, definition, out var info)) continue;
                controls.Add(info);
                current = current.WithValue(definition.Key, info.CurrentValue);
            }
        }

        return new CameraImageSettingsSnapshot
        {
            DeviceIndex = deviceIndex,
            DeviceName = deviceName,
            Controls = controls,
            CurrentValues = current,
            AppliedValues = applied,
            Message = controls.Count == 0
                ? "Este driver não expôs ajustes manuais de imagem para o OblaVo."
                : successMessage
        };
    }

    /// <summary>
    /// Succeeds only when GetRange returns S_OK with minimum ≤ maximum. The default and current
    /// values are clamped into that range, and the current value falls back to the clamped default
    /// when Get fails. A reported step of zero or below becomes 1. Example: range -64..64, step 0,
    /// default 100 and a failing Get give Step 1, DefaultValue 64 and CurrentValue 64.
    /// </summary>
    private static bool TryReadProcAmpControl(IAMVideoProcAmp procAmp,
        ProcAmpControlDefinition definition, out CameraImageControlInfo info)
    {
        info = null!;
        if (procAmp.GetRange(definition.Property, out var minimum, out var maximum, out var step,
                out var defaultValue, out var supportedModes) != SOk
            || minimum > maximum)
        {
            return false;
        }

        // Clamping keeps DefaultValue inside Minimum..Maximum even when the driver reports it
        // outside.
        var defaultClamp = Clamp(defaultValue, minimum, maximum);
        var currentValue = defaultClamp;
        var currentMode = VideoProcAmpFlags.Manual;
        if (procAmp.Get(definition.Property, out var driverValue, out currentMode) == SOk)
            currentValue = Clamp(driverValue, minimum, maximum);

        info = new CameraImageControlInfo
        {
            Key = definition.Key,
            Label = definition.Label,
            Minimum = minimum,
            Maximum = maximum,
            Step = step <= 0 ? 1 : step,
            DefaultValue = defaultClamp,
            CurrentValue = currentValue,
            SupportsAutomatic = supportedModes.HasFlag(VideoProcAmpFlags.Auto),
            SupportsManual = supportedModes.HasFlag(VideoProcAmpFlags.Manual),
            IsAutomatic = currentMode.HasFlag(VideoProcAmpFlags.Auto)
        };
        return true;
    }

    /// <summary>
    /// Same steps as TryReadProcAmpControl, applied to IAMCameraControl with its own property and
    /// flag enums.
    /// </summary>
    private static bool TryReadCameraControl(IAMCameraControl cameraControl,
        CameraControlDefinition definition, out CameraImageControlInfo info)
    {
        info = null!;
        if (cameraControl.GetRange(definition.Property, out var minimum, out var maximum, out var step,
                out var defaultValue, out var supportedModes) != SOk
            || minimum > maximum)
        {
            return false;
        }

        var defaultClamp = Clamp(defaultValue, minimum, maximum);
        var currentValue = defaultClamp;
        var currentMode = CameraControlFlags.Manual;
        if (cameraControl.Get(definition.Property, out var driverValue, out currentMode) == SOk)
            currentValue = Clamp(driverValue, minimum, maximum);

        info = new CameraImageControlInfo
        {
            Key = definition.Key,
            Label = definition.Label,
            Minimum = minimum,
            Maximum = maximum,
            Step = step <= 0 ? 1 : step,
            DefaultValue = defaultClamp,
            CurrentValue = currentValue,
            SupportsAutomatic = supportedModes.HasFlag(CameraControlFlags.Auto),
            SupportsManual = supportedModes.HasFlag(CameraControlFlags.Manual),
            IsAutomatic = currentMode.HasFlag(CameraControlFlags.Auto)
        };
        return true;
    }

    /// <summary>
    /// Clamps into range, then snaps to the nearest multiple of Step counted from Minimum. Example:
    /// on 0..255 with step 10, 37 gives round(3.7) = 4 steps, so 40. Math.Round rounds midpoints to
    /// even, so 25 gives 2.5 → 2 → 20. At the top, 255 gives 25.5 → 26 → 260, which the final clamp
    /// brings back to 255.
    /// </summary>
    private static int ClampToControl(int value, CameraImageControlInfo info)
    {
        var clamped = Clamp(value, info.Minimum, info.Maximum);
        // Steps of 0 or 1 need no snapping; the read methods raise any step of zero or below to 1.
        if (info.Step <= 1) return clamped;
        // The division is done in double so the rounding sees the fraction; integer division would
        // always round down.
        var steps = (int)Math.Round((clamped - info.Minimum) / (double)info.Step);
        return Clamp(info.Minimum + (steps * info.Step), info.Minimum, info.Maximum);
    }

    /// <summary>
    /// The minimum is applied first, so a range with minimum above maximum would yield maximum. The
    /// read methods reject such ranges before clamping.
    /// </summary>
    private static int Clamp(int value, int minimum, int maximum)
        => Math.Min(Math.Max(value, minimum), maximum);

    /// <summary>
    /// Tries each VfW dialog in table order and stops at the first that ShowDialog opens. S_FALSE
    /// from HasDialog means the dialog is absent and is skipped silently. An error HRESULT is kept
    /// as the reason and the next candidate is tried, so the reason returned is the last failure
    /// seen.
    /// </summary>
    private static bool TryShowVfwCaptureDialog(object filterObject, nint ownerWindow,
        out string dialogName, out string unavailableReason)
    {
        dialogName = string.Empty;
        unavailableReason = string.Empty;
        if (filterObject is not IAMVfwCaptureDialogs dialogs)
        {
            unavailableReason = "O driver não informou uma janela VfW nativa.";
            return false;
        }

        foreach (var candidate in VfwDialogCandidates)
        {
            var hasResult = dialogs.HasDialog(candidate.Value);
            if (hasResult == SFalse) continue;
            if (hasResult < 0)
            {
                unavailableReason = HResultMessage(hasResult);
                continue;
            }

            var showResult = dialogs.ShowDialog(candidate.Value, ownerWindow);
            // Any non-negative result, S_FALSE included, counts as shown.
            if (showResult >= 0)
            {
                dialogName = candidate.Name;
                return true;
            }

            unavailableReason = HResultMessage(showResult);
        }

        // Reached with a blank reason only when every candidate answered S_FALSE, so no error text
        // was collected.
        if (string.IsNullOrWhiteSpace(unavailableReason))
            unavailableReason = "Este driver não liberou diálogo nativo de fonte, formato ou exibição.";
        return false;
    }

    /// <summary>
    /// Asks the filter for its property page CLSIDs and shows them all in one OLE property frame.
    /// OleUninitialize runs only when this method's own OleInitialize succeeded. RPC_E_CHANGED_MODE
    /// lets the frame proceed in the thread's existing mode.
    /// </summary>
    private static bool TryShowDirectShowPropertyPages(object filterObject, string deviceName, nint ownerWindow,
        out string dialogName, out string unavailableReason)
    {
        dialogName = string.Empty;
        unavailableReason = string.Empty;
        if (filterObject is not ISpecifyPropertyPages pages)
        {
            unavailableReason = "O driver não informou páginas de propriedade DirectShow.";
            return false;
        }

        var initializedByOblaVo = false;
        var oleResult = OleInitialize(nint.Zero);
        // S_FALSE (already initialized on this thread) is also non-negative and still needs a
        // matching OleUninitialize, which is why any success sets the flag.
        if (oleResult >= 0) initializedByOblaVo = true;
        else if (oleResult != OleRpcModeChanged)
        {
            unavailableReason = HResultMessage(oleResult);
            return false;
        }

        var cauuid = default(CAUUID);
        try
        {
            var pageResult = pages.GetPages(out cauuid);
            if (pageResult < 0)
            {
                unavailableReason = HResultMessage(pageResult);
                return false;
            }
            // An empty page list or a null array means there is nothing to show, so the method
            // fails and the next fallback runs.
            if (cauuid.cElems <= 0 || cauuid.pElems == nint.Zero)
            {
                unavailableReason = "O driver não retornou páginas de propriedade DirectShow.";
                return false;
            }

            // The filter is the single object the pages edit, so changes made in the frame go
            // straight to the bound filter.
            object[] frameObjects = [filterObject];
            // The driver's CLSID array is passed through unchanged. The caption includes the
            // device name when one is known, and the current culture's LCID is handed to the
            // pages.
            var frameResult = OleCreatePropertyFrame(ownerWindow, 0, 0,
                string.IsNullOrWhiteSpace(deviceName) ? "Ajustes da fonte de vídeo" : $"Ajustes da fonte - {deviceName}",
                frameObjects.Length, frameObjects, cauuid.cElems, cauuid.pElems,
                CultureInfo.CurrentCulture.LCID, 0, nint.Zero);
            if (frameResult >= 0)
            {
                dialogName = "Propriedades DirectShow";
                return true;
            }

            unavailableReason = HResultMessage(frameResult);
            return false;
        }
        finally
        {
            // The CLSID array from GetPages is CoTaskMem memory owned by the caller, so it is
            // freed here on every path once allocated.
            if (cauuid.pElems != nint.Zero)
                Marshal.FreeCoTaskMem(cauuid.pElems);
            if (initializedByOblaVo)
                OleUninitialize();
        }
    }

    /// <summary>
    /// Last-resort path through avicap32. It creates a capture window, connects the VfW driver
    /// whose index equals deviceIndex, and sends each dialog message in table order until one
    /// returns nonzero. The driver is disconnected only if it was connected.
    /// </summary>
    private static bool TryShowLegacyVfwCaptureWindow(int deviceIndex, nint ownerWindow,
        out string dialogName, out string unavailableReason)
    {
        dialogName = string.Empty;
        unavailableReason = string.Empty;
        // The window is hidden and owned by the caller only so it participates in modal routing. It is
        // never shown, and it is destroyed before this method returns.
        nint captureWindow;
        try
        {
            captureWindow = capCreateCaptureWindow("OblaVo ajustes da fonte", WsPopup, 0, 0, 320, 240, ownerWindow, 0);
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            // Only a missing DLL or entry point is caught here; on such hosts this fallback
            // reports a reason instead of throwing.
            unavailableReason = "O Windows não disponibilizou a camada legada VfW para este driver.";
            return false;
        }
        if (captureWindow == nint.Zero)
        {
            unavailableReason = "Não foi possível criar a janela nativa de ajuste do driver.";
            return false;
        }

        var connected = false;
        try
        {
            // The connect message takes the driver index in wParam, so deviceIndex is passed
            // through unchanged.
            connected = SendMessage(captureWindow, WmCapDriverConnect, new nint(deviceIndex), nint.Zero) != nint.Zero;
            if (!connected)
            {
                unavailableReason = "A janela legada VfW não conseguiu conectar esta fonte de vídeo.";
                return false;
            }

            foreach (var candidate in LegacyVfwDialogCandidates)
            {
                // A zero return means this dialog did not open, so the next candidate is tried.
                if (SendMessage(captureWindow, candidate.Value, nint.Zero, nint.Zero) == nint.Zero) continue;
                dialogName = candidate.Name;
                return true;
            }

            unavailableReason = "O driver conectado não exibiu janela nativa de fonte, formato ou exibição.";
            return false;
        }
        finally
        {
            // Disconnect is sent only after a successful connect; DestroyWindow runs for any
            // window that was created.
            if (connected)
                SendMessage(captureWindow, WmCapDriverDisconnect, nint.Zero, nint.Zero);
            DestroyWindow(captureWindow);
        }
    }

    /// <summary>
    /// Marshal.GetExceptionForHR returns null for success codes, and the fallback text covers that
    /// case. X8 prints a negative HRESULT as its eight-digit two's-complement hex form.
    /// </summary>
    private static string HResultMessage(int result)
        => Marshal.GetExceptionForHR(result)?.Message ?? $"Falha do driver: HRESULT 0x{result:X8}.";

    /// <summary>
    /// Builds a snapshot with no controls and empty value sets; the name is trimmed, and null
    /// becomes an empty string.
    /// </summary>
    private static CameraImageSettingsSnapshot Empty(int deviceIndex, string deviceName, string message)
        => new()
        {
            DeviceIndex = deviceIndex,
            DeviceName = deviceName?.Trim() ?? string.Empty,
            Controls = [],
            CurrentValues = new CameraImageAdjustmentValues(),
            AppliedValues = new CameraImageAdjustmentValues(),
            Message = message
        };

    /// <summary>
    /// Walks video input devices in enumeration order and binds the one at requestedIndex as a base
    /// filter, reading its FriendlyName first. It returns false with a message for an index outside
    /// 0..64, an empty category, or an index past the last device. HRESULT errors are thrown for
    /// the caller's catch.
    /// </summary>
    private static bool TryBindDevice(int requestedIndex, out object filterObject, out string deviceName, out string message)
    {
        filterObject = null!;
        deviceName = string.Empty;
        message = string.Empty;
        if (requestedIndex < 0 || requestedIndex > 64)
        {
            message = "Índice da placa USB inválido.";
            return false;
        }

        object? enumeratorObject = null;
        IEnumMoniker? monikers = null;
        try
        {
            enumeratorObject = Activator.CreateInstance(Type.GetTypeFromCLSID(SystemDeviceEnumerator, throwOnError: true)
                    ?? throw new InvalidOperationException("O enumerador de dispositivos do Windows não está disponível."))
                ?? throw new InvalidOperationException("O enumerador de dispositivos do Windows não pôde ser iniciado.");
            var enumerator = (ICreateDevEnum)enumeratorObject;
            var category = VideoInputDeviceCategory;
            var enumeratorResult = enumerator.CreateClassEnumerator(ref category, out monikers, 0);
            // Negative results throw. CreateClassEnumerator returns S_FALSE with no enumerator
            // when the category is empty, and the next check turns that into a "no device"
            // message.
            if (enumeratorResult < 0) Marshal.ThrowExceptionForHR(enumeratorResult);
            if (enumeratorResult != SOk || monikers is null)
            {
                message = "Nenhuma placa de vídeo foi encontrada pelo Windows.";
                return false;
            }

            // Next fills a one-element array; passing nint.Zero for the fetched count is allowed
            // when asking for one item.
            var returned = new IMoniker[1];
            var index = 0;
            while (true)
            {
                var next = monikers.Next(1, returned, nint.Zero);
                // S_FALSE from Next means the enumeration ended before requestedIndex was reached.
                if (next == SFalse) break;
                if (next < 0) Marshal.ThrowExceptionForHR(next);

                var moniker = returned[0];
                try
                {
                    if (index == requestedIndex)
                    {
                        deviceName = ReadFriendlyName(moniker);
                        var filterId = BaseFilterInterface;
                        moniker.BindToObject(null, null, ref filterId, out filterObject!);
                        // Returning from inside the try still runs the finally below, so the
                        // matched moniker is released too. The bound filter is a separate
                        // reference that the caller releases.
                        return filterObject is not null;
                    }
                }
                finally
                {
                    ReleaseComObject(moniker);
                    // Clearing the slot keeps the released moniker out of the array until Next
                    // fills it again.
                    returned[0] = null!;
                    index++;
                }
            }

            message = "A placa USB selecionada não está mais conectada.";
            return false;
        }
        finally
        {
            ReleaseComObject(monikers);
            ReleaseComObject(enumeratorObject);
        }
    }

    /// <summary>
    /// Reads the moniker's FriendlyName through its property bag. A failed bind, a failed read or a
    /// COMException gives an empty string, which SelectDeviceName treats as missing.
    /// </summary>
    private static string ReadFriendlyName(IMoniker moniker)
    {
        object? propertyBagObject = null;
        try
        {
            var propertyBagId = PropertyBagInterface;
            moniker.BindToStorage(null, null, ref propertyBagId, out propertyBagObject);
            if (propertyBagObject is not IPropertyBag propertyBag) return string.Empty;
            // The VARIANT arrives as an object; it is converted with the invariant culture and
            // trimmed.
            return propertyBag.Read("FriendlyName", out var value, nint.Zero) == SOk
                ? Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty
                : string.Empty;
        }
        catch (COMException)
        {
            return string.Empty;
        }
        finally
        {
            ReleaseComObject(propertyBagObject);
        }
    }

    /// <summary>
    /// Example: ("  Camera  ", "Fallback") gives "Camera"; ("", " Fallback ") gives "Fallback"; a
    /// blank Windows name with a null fallback gives "".
    /// </summary>
    private static string SelectDeviceName(string windowsName, string fallback)
        => string.IsNullOrWhiteSpace(windowsName) ? fallback?.Trim() ?? string.Empty : windowsName.Trim();

    /// <summary>
    /// Releases one runtime callable wrapper reference and ignores null and non-COM values.
    /// InvalidComObjectException, thrown when the wrapper is already separated from its COM object,
    /// is swallowed.
    /// </summary>
    private static void ReleaseComObject(object? value)
    {
        if (value is null || !Marshal.IsComObject(value)) return;
        try { Marshal.ReleaseComObject(value); }
        catch (InvalidComObjectException) { }
    }

    /// <summary>
    /// The COM interfaces here use PreserveSig, so HRESULTs come back as ints. Their methods must
    /// stay in vtable order, since calls go by slot position, not by name.
    /// </summary>
    [ComImport, Guid("29840822-5B84-11D0-BD3B-00A0C911CE86"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICreateDevEnum
    {
        [PreserveSig]
        int CreateClassEnumerator([In] ref Guid deviceClass, [MarshalAs(UnmanagedType.Interface)] out IEnumMoniker enumerator, int flags);
    }

    [ComImport, Guid("55272A00-42CB-11CE-8135-00AA004BB851"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPropertyBag
    {
        [PreserveSig]
        int Read([MarshalAs(UnmanagedType.LPWStr)] string propertyName, [MarshalAs(UnmanagedType.Struct)] out object value, nint errorLog);
        [PreserveSig]
        int Write([MarshalAs(UnmanagedType.LPWStr)] string propertyName, [In, MarshalAs(UnmanagedType.Struct)] ref object value);
    }

    /// <summary>
    /// Values are positional property IDs, so ColorEnable must stay in place to keep WhiteBalance
    /// at 7, BacklightCompensation at 8 and Gain at 9.
    /// </summary>
    private enum VideoProcAmpProperty
    {
        Brightness,
        Contrast,
        Hue,
        Saturation,
        Sharpness,
        Gamma,
        ColorEnable,
        WhiteBalance,
        BacklightCompensation,
        Gain
    }

    /// <summary>
    /// Auto and Manual are separate bits, so the capability flags can report both; HasFlag tests
    /// each bit on its own.
    /// </summary>
    [Flags]
    private enum VideoProcAmpFlags
    {
        Auto = 0x0001,
        Manual = 0x0002
    }

    /// <summary>
    /// Table row types: a snapshot key and label paired with the native property, and a dialog
    /// identifier or window message paired with its shown name.
    /// </summary>
    private sealed record ProcAmpControlDefinition(string Key, string Label, VideoProcAmpProperty Property);
    private sealed record CameraControlDefinition(string Key, string Label, CameraControlProperty Property);
    private sealed record NativeDriverDialogCandidate(int Value, string Name);

    /// <summary>
    /// Mirrors the native counted GUID array filled by GetPages: an element count followed by a
    /// pointer to the first GUID.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CAUUID
    {
        public int cElems;
        public nint pElems;
    }

    /// <summary>
    /// Positional IDs: Zoom is 3, Exposure 4 and Focus 6, so reordering would change which property
    /// the driver reads.
    /// </summary>
    private enum CameraControlProperty
    {
        Pan,
        Tilt,
        Roll,
        Zoom,
        Exposure,
        Iris,
        Focus
    }

    [Flags]
    private enum CameraControlFlags
    {
        Auto = 0x0001,
        Manual = 0x0002
    }

    [ComImport, Guid("C6E13370-30AC-11D0-A18C-00A0C9118956"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAMCameraControl
    {
        [PreserveSig]
        int GetRange(CameraControlProperty property, out int minimum, out int maximum,
            out int steppingDelta, out int defaultValue, out CameraControlFlags capsFlags);
        [PreserveSig]
        int Set(CameraControlProperty property, int value, CameraControlFlags flags);
        [PreserveSig]
        int Get(CameraControlProperty property, out int value, out CameraControlFlags flags);
    }

    [ComImport, Guid("C6E13360-30AC-11D0-A18C-00A0C9118956"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAMVideoProcAmp
    {
        [PreserveSig]
        int GetRange(VideoProcAmpProperty property, out int minimum, out int maximum,
            out int steppingDelta, out int defaultValue, out VideoProcAmpFlags capsFlags);
        [PreserveSig]
        int Set(VideoProcAmpProperty property, int value, VideoProcAmpFlags flags);
        [PreserveSig]
        int Get(VideoProcAmpProperty property, out int value, out VideoProcAmpFlags flags);
    }

    /// <summary>
    /// HasDialog answers with S_OK or S_FALSE, and ShowDialog does not return until the driver
    /// dialog closes.
    /// </summary>
    [ComImport, Guid("D8D715A3-6E5E-11D0-B3F0-00AA003761C5"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAMVfwCaptureDialogs
    {
        [PreserveSig]
        int HasDialog(int dialog);
        [PreserveSig]
        int ShowDialog(int dialog, nint owner);
        [PreserveSig]
        int SendDriverMessage(int dialog, int message, nint value1, nint value2);
    }

    /// <summary>
    /// GetPages fills a CAUUID whose array the caller must free with CoTaskMemFree.
    /// </summary>
    [ComImport, Guid("B196B28B-BAB4-101A-B69C-00AA00341D07"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISpecifyPropertyPages
    {
        [PreserveSig]
        int GetPages(out CAUUID pages);
    }
}
