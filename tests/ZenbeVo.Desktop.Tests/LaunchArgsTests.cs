namespace ZenbeVo.Desktop.Tests;
