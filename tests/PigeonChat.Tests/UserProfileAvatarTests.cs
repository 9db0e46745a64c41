using System.Text.Json.Nodes;
using PigeonChat.MobileTcp;
using Xunit;

namespace PigeonChat.Tests;

/// <summary>
/// Changing the own avatar with S3 on: the picture goes to the presigned URL with the ACL header
/// that URL signs, then the new file name is stored on the profile (both played on 127.0.0.1:19980).
/// </summary>
[Collection("LocalServers")]
public class UserProfileAvatarTests
{
    [Fact]
    public async Task AvatarUpload_WithS3_SendsTheSignedAclHeader_ThenStoresTheName()
    {
        MobileTcpAppConfig.EnsureLoaded();
        MobileTcpDebugLoginSettings.ApplyAuthenticatedSession("tok-avatar", new JsonObject { ["user_uid"] = "1001" });
        var image = Path.Combine(TestEnvironment.Root, "avatar-" + Guid.NewGuid().ToString("N") + ".png");
        File.WriteAllText(image, "not really a png " + Guid.NewGuid());
        using var api = new LocalHttpApi()
            .Route(1008, 26, 23, newData => "http://127.0.0.1:19980/" + (string)JsonNode.Parse(newData)!["file_url"]!
                + "?X-Amz-SignedHeaders=host%3Bx-amz-acl&x-amz-acl=public-read&X-Amz-Signature=sig");
        MobileTcpAppConfig.Current.S3Enabled = "true";
        try
        {
            var (ok, fileName) = await ImUserProfileService.UploadAvatarAsync(image);

            Assert.True(ok);
            var put = api.Requests.Single(r => r.Path == "/Avatar/User/" + fileName);
            Assert.Equal("public-read", put.Headers["x-amz-acl"]);
            Assert.Equal(File.ReadAllText(image), put.Body);
            Assert.Contains(api.Requests, r => r.Body.Contains("user_avatar_file_name") && r.Body.Contains(fileName!));
        }
        finally
        {
            MobileTcpAppConfig.Current.S3Enabled = "false";
        }
    }
}
