/*
 * Stand-in for the vendor's native licence manager (PGLicMan.dll / PGLicMan64.dll), which
 * comes with the product on Windows and can't be had here. It is a licence-server stand-in,
 * so it always refuses: no key verifies, no licence is stored and none is ever loaded.
 * Built with gcc into libPGLicMan.so; BellarixLicensing.dll.config maps the decorated
 * entry points that LicenseHandler imports onto these plain names.
 */

typedef struct { unsigned int Data1; unsigned short Data2, Data3; unsigned char Data4[8]; } GUID;

int VerifySoftwareKey(GUID productID, const char *key)
{
    (void)productID; (void)key;
    return 0;
}

int LoadLicense(GUID productID, unsigned char *buffer, unsigned long bufferSize)
{
    (void)productID; (void)buffer; (void)bufferSize;
    return 0;
}

int SaveLicense(GUID productID, unsigned char *buffer, unsigned long bytesCount)
{
    (void)productID; (void)buffer; (void)bytesCount;
    return 0;
}
