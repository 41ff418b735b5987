/*
 * Holds a fixed list of region codes and finds a code's position in that list by exact string
 * match.
 */
namespace LORVIBEX.Networking
{
    public class AWSConfigs
    {
        public static string[] REGION_LIST = new string[] {"us-east-1", "us-east-2", "us-west-1", "us-west-2", "ca-central-1", "eu-north-1", "eu-west-1", "eu-west-2",
            "eu-central-1", "ap-south-1", "ap-northeast-1", "ap-northeast-2", "ap-northeast-3", "ap-southeast-1", "ap-southeast-2", "sa-east-1", "cn-north-1"
        };

        public static int GetRegionIndex(string region)
        {
            for (int i = 0; i < REGION_LIST.Length; i++)
            {
                if (REGION_LIST[i] == region)
                {
                    return i;
                }
            }

            // Any code not in the list, including null or a case variant such as "US-EAST-1",
            // gives -1.
            return -1;
        }
    
    }
}
