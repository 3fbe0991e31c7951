using System;

using System.Collections.Generic;

namespace taurus.client
{
/// <summary>
/// 文件压缩和解压缩功能
/// </summary>
public interface IFilePack
{
	/// <summary>
	/// 把指定文件夹下的所有文件（递归）打成一个压缩包，保存到指定此文件夹下
	/// </summary>
	void PackFile(string dirPath);

	/// <summary>
	/// 把指定文件夹下的所有符合指定规则的文件（递归）打成一个压缩包，保存到指定此文件夹下
	/// </summary>
	void PackFile(string dirPath, string filter);

	/// <summary>
	/// 把指定文件夹下的指定文件打成一个压缩包，保存到指定此文件夹下
	/// </summary>
	void PackFile(string dirPath, List<string> fileList);
    
    /// <summary>
    /// 同步打包
    /// </summary>
    void PackFileSyn(string dirPath);

    /// <summary>
    /// 同步打包
    /// </summary>
    void PackFileSyn(string dirPath, string filter);

    /// <summary>
    /// 同步打包
    /// </summary>
    void PackFileSyn(string dirPath, List<string> fileList);

    /// <summary>
    /// 把指定文件夹下的压缩包解压到此文件夹下
    /// </summary>
    void UnPackFileSyn(string dirPath);

    /// <summary>
    /// 把指定文件夹下的压缩包解压到此文件夹下
    /// </summary>
    void UnPackFile(string dirPath);

    /// <summary>
    /// 打包（和解压）进度
    /// </summary>
    float Progress
    {
        // Packing and unpacking share this one value, so each instance tracks one operation at a
        // time.
        get;
    }

    bool Complete
    {
        get;
    }

    string Error
    {
        get;
    }

    /// <summary>
    /// 根目录
    /// </summary>
    string RootDir
    {
        // Write-only: callers can set the root directory but cannot read it back through this
        // interface.
        set;
    }
}
}
