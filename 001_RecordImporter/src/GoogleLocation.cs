/*
 * Copies a Google directory user location into a LocationBase, field by field. The country comes
 * from the organization, not from the Google data. An Area of "desk", in any letter case, becomes
 * an empty city.
 */
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;
using MqUtilsNET;
using System;

namespace RecordImporter
{
    class GoogleLocation
    {
        static public LocationBase ConvertTo(UserLocation glocation, OrganizationAccount Organization)
        {
            LocationBase locationRetval = new LocationBase();
            locationRetval.Country = Organization.ResolveCountry();
            locationRetval.City = glocation.Area;
            if(locationRetval.City != null && locationRetval.City.ToLower() == "desk")
            {
                locationRetval.City = "";
            }
            locationRetval.Building_School = glocation.BuildingId;
            locationRetval.Floor = glocation.FloorName;
            locationRetval.Room = glocation.FloorSection;
            locationRetval.RoomSubLocation = glocation.DeskCode;
            return locationRetval;
        }
    }
}
