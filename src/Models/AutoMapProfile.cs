/*
 * Abstract AutoMapper profile base whose subclasses map UPPER_UNDERSCORE source members such as
 * USER_NAME onto PascalCase destination members such as UserName.
 */
using AutoMapper;
using net.xBei.Helper;
using net.xBei.Models.Mapping;
using System;

namespace net.xBei.Models;

/// <summary>
/// 不再内置AutoMapper，如需使用请自行安装AutoMapper相关包
/// </summary>
[Obsolete("不再内置AutoMapper，如需使用请自行安装AutoMapper相关包")]
public abstract class AutoMapProfile : Profile
{
    protected AutoMapProfile()
    {
        this.SourceMemberNamingConvention = new UpperUnderscoreNamingConvention();
        this.DestinationMemberNamingConvention = new PascalCaseNamingConvention();
    }
}
