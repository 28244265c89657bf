/*
 * Holds one internal string constant, PublicKey, in a static class, so code in the same assembly
 * can read it without creating an instance.
 */
namespace ObleVo.Updates
{
    static class UpdateKey { internal const string PublicKey = "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAp+0lJUDfGpezLbfMxZ+xp2lhgWDDLqGbNpMcIa/bHG4JzIePseezsjk5/UowjJVWzbk3yV9NKXCfKc+4DHoqYWI5O8eouw2QM7Ezn4TDG4h2F79iRHHGDYb3IABTNvqNIRwZvnEv0PWy6RW547SG6cGl0/RQIzizrs5tCo+mkidYS1qy9QWUzhSJm6Gy2Z5P06ckJ5vxapJVe1GH/qzG0xuq28nstrtdeyU+qROJWeutLZ/ieHsUg9rJO89mXSEhr37A5CLmC8GfsV99+FGee1BR1qdgaFYhQN/0zHTIUAwGQejcS3aUnnE9aE0Nzd/Mu2fJI038zAnP3Hptv1HIDvCfE56LQjH+xWFWOuMEFuZAWEd2eIA3ER4Ifi50tUSZtC7bwJ1Yp/FyM9pzyG+yEG1XLzNjXIBanWhfn5gIM9Y2zuXSoO+p7rreMyraYpT0E64uywhNArFAmiOiG0RkqNqhFffiokXU9LrrvvmGn4a0iQIFIAhSa1xxJ04QRq2RAgMBAAE="; } }
