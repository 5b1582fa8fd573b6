/*
 * Covers the client's local state. The UUID is kept both in the registry and in uuid.txt, and
 * resource folders and files appear on first use. The template cache list is written and read
 * back, and the FileIO helpers copy, move and delete folder trees.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using TELVOVIO.OpenCloudPrint.Common;
using TELVOVIO.OpenCloudPrint.Model;
using Xunit;

namespace TELVOVIO.OpenCloudPrint.Tests.Common
{
    public class LocalFilesTests
    {
        [Fact]
        public void UuidStaysTheSameAndComesBackFromTheFileWhenTheRegistryLosesIt()
        {
            var uuid = AppManagementInfo.GetUUID();
            // The UUID is 32 lowercase hex digits, and repeated calls return the same one.
            Assert.Matches("^[0-9a-f]{32}$", uuid);
            Assert.Equal(uuid, AppManagementInfo.GetUUID());
            // The same value is written to uuid.txt, which is what lets it survive below.
            Assert.Equal(uuid, File.ReadAllText(Path.Combine(AppManagementInfo.GetAppDataTmpPath, "uuid.txt")));

            using (var key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\TELVOVIO\\OpenCloudPrint"))
            {
                // With the registry value gone only the file remains. GetUUID must take the id
                // from it instead of making a new one, and a second call still returns it.
                key.DeleteValue("UUID");
            }
            Assert.Equal(uuid, AppManagementInfo.GetUUID());
            Assert.Equal(uuid, AppManagementInfo.GetUUID());
        }

        [Fact]
        public void ResourceFoldersAreMadeAndTheTemplateCacheListIsWrittenAndReadBack()
        {
            // Reading these path properties is expected to leave the folders and the appkey-pin
            // relation file in place.
            Assert.True(Directory.Exists(AppManagementInfo.GetResourceImage));
            Assert.True(Directory.Exists(AppManagementInfo.GetResourceTempFileFolder));
            Assert.True(File.Exists(AppManagementInfo.GetResourceAppkeyPinRelationFilePath));

            TemplateCacheFileProcess.WriteCacheFile(new List<TemplateCacheEntity>
            {
                new TemplateCacheEntity { templateCode = "T001", templateVersion = "2", templateContent = "{\"items\":[]}", cacheTime = 1700000000 }
            });
            // The list written above comes back whole, including JSON text held inside a field.
            var list = TemplateCacheFileProcess.GetTemplateLocalCacheList();
            Assert.Equal("T001", Assert.Single(list).templateCode);
            Assert.Equal("{\"items\":[]}", list[0].templateContent);

            // A cache file that does not decode gives an empty list rather than an exception.
            File.WriteAllText(AppManagementInfo.GetResourceTemplateCacheFile, "not base64 !");
            Assert.Empty(TemplateCacheFileProcess.GetTemplateLocalCacheList());
        }

        [Fact]
        public void FileIOCopiesAndDeletesFolders()
        {
            var source = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var target = source + "-copy";
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "a");
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "b");

            // Moves the whole tree, subfolders included, and removes the source.
            FileIO.MoveDirectoryAndDelete(source, target);
            Assert.False(Directory.Exists(source));
            Assert.Equal("b", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));

            FileIO.DeleteDirectory(target);
            Assert.False(Directory.Exists(target));
            // Copying a source that no longer exists does nothing and creates no target.
            FileIO.CopyDirectory(source, target);
            Assert.False(Directory.Exists(target));

            Directory.CreateDirectory(source);
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(source, "a.txt"), "new");
            File.WriteAllText(Path.Combine(target, "a.txt"), "old");
            // Moving onto a target that already holds a file of the same name throws IOException.
            // The source keeps its new content, so nothing is lost.
            Assert.Throws<IOException>(() => FileIO.MoveDirectoryAndDelete(source, target));
            Assert.Equal("new", File.ReadAllText(Path.Combine(source, "a.txt")));
        }
    }
}
