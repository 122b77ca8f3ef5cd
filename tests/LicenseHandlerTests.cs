/*
 * Checks that a licence key is refused and that nothing is stored afterwards, and checks the
 * product number format derived from a key.
 */
using System;
using Bellarix.Imaging.Watermarker;
using Bellarix.Licensing;
using Xunit;

namespace Bellarix.Tests
{
    public class LicenseHandlerTests
    {
        /// <summary>
        /// This subclass adds no members; it only lets the test create LicenseData with a
        /// SoftwareKey.
        /// </summary>
        private class KeyedLicense : LicenseData
        {
        }

        [Fact]
        public void ActivationIsRefusedAndNothingIsStored()
        {
            var guid = new Guid("8793efc6-5196-4e2c-bdad-711885e2ddf4");
            var handler = new LicenseHandler(guid);
            Assert.False(handler.Activate("Someone", "ABCD12EFGH34IJKL56MNOP"));
            Assert.Null(handler.CurrentLicense);
            // A fresh handler with the same GUID also finds no licence, so the refused key left
            // nothing stored.
            Assert.Null(new LicenseHandler(guid).CurrentLicense);
            // The cached licence state is cleared first, so IsDemo and the other reads reflect the
            // handler's state.
            ImageResizer.InvalidateLicense();
            Assert.True(ImageResizer.IsDemo);
            Assert.Null(ImageResizer.RegisteredTo);
            Assert.Null(ImageResizer.ProductNumber);
        }

        [Fact]
        public void ProductNumberIsFourHexGroupsFromTheKey()
        {
            var license = new KeyedLicense { SoftwareKey = "ABCD12EFGH34IJKL56MNOP" };
            // Expects four dash-separated groups of eight lowercase hex digits.
            Assert.Equal("41424344-45464748-494a4b4c-4d4e4f50", license.ProcuctNumber);
        }
    }
}
