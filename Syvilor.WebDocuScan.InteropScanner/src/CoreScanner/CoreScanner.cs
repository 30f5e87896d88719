namespace CoreScanner
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;

    /// <summary>The delegate for BarcodeEvent, a synchronous event.</summary>
    /// 
    /// <param name="eventType">Data received from the scanner: 0 = receiving, 1 = received.
    /// Received data will be sent in pscanData</param>
    /// 
    /// <param name="pscanData">XML with all barcode information.</param>
    [TypeIdentifier("db07b9fc-18b0-4b55-9a44-31d2c2f87875", "CoreScanner._ICoreScannerEvents_BarcodeEventEventHandler")]
    public delegate void _ICoreScannerEvents_BarcodeEventEventHandler([In] short eventType,
                                                                      [In, MarshalAs(UnmanagedType.BStr)] ref string pscanData);

    /// <summary>The delegate for ImageEvent, a synchronous event.</summary>
    /// 
    /// <param name="eventType">Data received from the scanner. 0 = receiving, 1 = received.
    /// Received data will be sent in pscanData.</param>
    /// 
    /// <param name="size">Length of image data.</param>
    /// 
    /// <param name="imageFormat">Format which image data is encoded in. 0 = BMP, 1 = TIFF, 2 = JPEG, 3 = GIF, 4 = PNG 
    /// Only TIFF and JPEG have been tested so far.</param>
    /// 
    /// <param name="sfImageData">Image data as a byte array in a SafeArray variant.</param>
    /// 
    /// <param name="pScannerData">XML with other information from the scanner.</param>
    [TypeIdentifier("db07b9fc-18b0-4b55-9a44-31d2c2f87875", "CoreScanner._ICoreScannerEvents_ImageEventEventHandler")]
    public delegate void _ICoreScannerEvents_ImageEventEventHandler([In] short eventType, 
                                                                    [In] int size, 
                                                                    [In] short imageFormat, 
                                                                    [In, MarshalAs(UnmanagedType.Struct)] ref object sfImageData, 
                                                                    [In, MarshalAs(UnmanagedType.BStr)] ref string pScannerData);

    /// <summary>The delegate for PNPEvent, a synchronous event.</summary>
    /// 
    /// <param name="eventType">Notification of a scanner attaching or detaching. 0 = attached, 1 = detached</param>
    /// 
    /// <param name="ppnpData">XML with other information, such as scanner ID and type.</param>
    [TypeIdentifier("db07b9fc-18b0-4b55-9a44-31d2c2f87875", "CoreScanner._ICoreScannerEvents_PNPEventEventHandler")]
    public delegate void _ICoreScannerEvents_PNPEventEventHandler([In] short eventType, 
                                                                  [In, MarshalAs(UnmanagedType.BStr)] ref string ppnpData);
    
    /// <summary>The delegate for ScannerNotificationEvent, a synchronous event.</summary>
    /// 
    /// <param name="notificationType"> 
    /// 1 = Scanner placed into barcode capture mode.
    /// 2 = Scanner placed into image capture mode.
    /// 3 = Scanner placed into video capture mode.
    /// 13 = Device has been enabled (apparently this is no longer used)
    /// 14 = Device has been disabled (apparently this is no longer used)
    /// </param>
    /// 
    /// <param name="pScannerData">XML with other information, such as scanner ID.</param>
    [TypeIdentifier("db07b9fc-18b0-4b55-9a44-31d2c2f87875", "CoreScanner._ICoreScannerEvents_ScannerNotificationEventEventHandler")]
    public delegate void _ICoreScannerEvents_ScannerNotificationEventEventHandler([In] short notificationType, 
                                                                                  [In, MarshalAs(UnmanagedType.BStr)] ref string pScannerData);
    
    /// <summary>The delegate for VideoEvent, a synchronous event.</summary>
    /// 
    /// <param name="eventType">Data received from the scanner. 0 = receiving, 1 = received.
    /// Received data will be sent in sfvideoData.</param>
    /// 
    /// <param name="size">Length of video data.</param>
    /// 
    /// <param name="sfvideoData">Video data as a byte array in a SafeArray variant.</param>
    /// 
    /// <param name="pScannerData">XML with other information from the scanner.</param>
    [TypeIdentifier("db07b9fc-18b0-4b55-9a44-31d2c2f87875", "CoreScanner._ICoreScannerEvents_VideoEventEventHandler")]
    public delegate void _ICoreScannerEvents_VideoEventEventHandler([In] short eventType, 
                                                                    [In] int size, 
                                                                    [In, MarshalAs(UnmanagedType.Struct)] ref object sfvideoData, 
                                                                    [In, MarshalAs(UnmanagedType.BStr)] ref string pScannerData);
}
