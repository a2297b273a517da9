namespace ConsoleApplication1 {
    /// <summary>
    /// The Windows system error codes that the driver and the wrapper give, by their Windows
    /// names, so that checkReturnCode can name them.
    /// </summary>
    enum WinError : uint {
        ERROR_GEN_FAILURE = 31,
        ERROR_INVALID_PARAMETER = 87,
        ERROR_DEVICE_NOT_CONNECTED = 1167
    }
}
