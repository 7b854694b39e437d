/*
 * Persists the tool's last connection and view choices as XML in a shared application-data folder.
 * Load reads the file into a temporary instance and copies its properties over, falling back to
 * built-in defaults on any failure. Save writes the current properties, optionally after taking
 * them from the view model. A static lock keeps file access from different instances one at a
 * time.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using ModbusTool.Communication;
using ModbusTool.ViewModels;

namespace ModbusTool.Models;

[Serializable]
public class ModbusToolSettings
{
    private static readonly object                    mLocker             = new();
    private static readonly string                    mSettingsPath       = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ModbusTool");
    private static readonly string                    mSettingsFile       = "Settings.mts";
    private static readonly XmlSerializer             mSettingsSerializer = new(typeof(ModbusToolSettings));

    public          Connection ConnectionSettings       { get; set; }
    public          EDataType  SelectedDataType         { get; set; }
    public          string     SelectedDeviceAddress    { get; set; }
    public          string     SelectedStartAddress     { get; set; }
    public          int        SelectedModbusFunctionCode { get; set; }
    public          string     SelectedRegisterLength   { get; set; }
    public          byte       SelectedRegSize          { get; set; }
    public          int        SelectedPollRate         { get; set; }
    public          bool       SelectedViewNative       { get; set; }
    public          bool       SelectedShowAllOrderValues       { get; set; }

    public ModbusToolSettings()
    {
        try
        {
            // A failure here is ignored, so Save can fail later and its error is swallowed too.
            if (!Directory.Exists(mSettingsPath))
            {
                Directory.CreateDirectory(mSettingsPath);
            }
        }
        catch (Exception)
        {
        }
    }

    public void Load()
    {
        Load(Path.Combine(mSettingsPath, mSettingsFile));
    }

    public void Load(string path)
    {
        FileStream fileStream = null;
        try
        {
            ModbusToolSettings loaded;
            lock (mLocker)
            {
                fileStream = new FileStream(path, FileMode.Open, FileAccess.Read);
                // XmlSerializer builds the result through the public constructor, so that instance
                // also checks the folder.
                loaded = (ModbusToolSettings) mSettingsSerializer.Deserialize(fileStream);
                fileStream.Close();
            }

            ConnectionSettings         = loaded.ConnectionSettings;
            SelectedDataType           = loaded.SelectedDataType;
            SelectedDeviceAddress      = loaded.SelectedDeviceAddress;
            SelectedStartAddress       = loaded.SelectedStartAddress;
            SelectedModbusFunctionCode = loaded.SelectedModbusFunctionCode;
            SelectedRegisterLength     = loaded.SelectedRegisterLength;
            SelectedRegSize            = loaded.SelectedRegSize;
            // An element missing from the file deserializes as 0, which is not a usable register
            // size.
            if (SelectedRegSize == 0)
            {
                SelectedRegSize = 16;
            }
            SelectedPollRate           = loaded.SelectedPollRate;
            SelectedViewNative         = loaded.SelectedViewNative;
            SelectedShowAllOrderValues = loaded.SelectedShowAllOrderValues;

            // A null ConnectionSettings throws here, sending Load to the catch that resets every
            // setting.
            _ = ConnectionSettings.ValidConfig;
        }
        catch (FileNotFoundException)
        {
            SetDefaultProperties();
        }
        catch (DirectoryNotFoundException)
        {
            SetDefaultProperties();
        }
        catch (Exception)
        {
            // Defaults overwrite every property, including any already copied from the file.
            SetDefaultProperties();

            if (fileStream != null)
            {
                fileStream.Close();
            }
        }
    }

    private void SetDefaultProperties()
    {
        ConnectionSettings         = new("TCPIP:127.0.0.1:502");
        SelectedDataType           = EDataType.Short;
        SelectedDeviceAddress      = "1";
        SelectedStartAddress       = "0";
        SelectedModbusFunctionCode = 3;
        SelectedRegisterLength     = "10";
        SelectedRegSize            = 16;
        SelectedPollRate           = 200;
        SelectedViewNative         = true;
        SelectedShowAllOrderValues = false;
        // Set after construction, on the object just created from the address string.
        ConnectionSettings.ByteOrder = 1234;
    }

    public void Save()
    {
        Save(Path.Combine(mSettingsPath, mSettingsFile));
    }

    public void Save(string path)
    {
        FileStream fileStream = null;
        try
        {
            lock (mLocker)
            {
                // FileMode.Create truncates an existing file; all errors below are dropped without
                // notice.
                fileStream = new FileStream(path, FileMode.Create, FileAccess.Write);
                mSettingsSerializer.Serialize(fileStream, this);
                fileStream.Close();
            }
        }
        catch (FileNotFoundException)
        {
        }
        catch (Exception)
        {
            if (fileStream != null)
            {
                fileStream.Close();
            }
        }
    }

    public void Save(ModbusMasterViewModel model)
    {
        // Takes the connection object from the builder, not a copy, then writes it to the default
        // path.
        ConnectionSettings         = model.ConnectionBuilder.Connection;
        SelectedDataType           = model.SelectedDataType;
        SelectedDeviceAddress      = model.DeviceAddress;
        SelectedStartAddress       = model.StartAddress;
        SelectedModbusFunctionCode = model.SelectedModbusFunction.Function;
        SelectedRegisterLength     = model.RegisterLength;
        SelectedRegSize            = model.SelectedRegSize;
        SelectedPollRate           = model.PollRate;
        SelectedViewNative         = model.ViewNativeOnly;
        SelectedShowAllOrderValues = model.ShowAllOrderValues;

        Save();
    }

    public void EraseSettings()
    {
        try
        {
            lock (mLocker)
            {
                // Deleting a file that is missing does not throw, and the next Load then falls
                // back to defaults.
                File.Delete(Path.Combine(mSettingsPath, mSettingsFile));
            }
        }
        catch (Exception)
        {
        }
    }
}
