/*
 * Nests in the main view model an enum listing the work steps, with explicit values running in
 * order from Image to Done.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using CardScanSeller.Models;
using CardScanSeller.Services;
using CardScanSeller.Services.Box;
using CardScanSeller.Services.Ebay;
using CardScanSeller.Services.Scanner;
using CardScanSeller.Services.Website;

namespace CardScanSeller.ViewModels;

public partial class MainViewModel
{
    public enum WorkStep
    {
        /// <summary>
        /// The values start at zero and rise by one, so casting to int or comparing steps follows
        /// the listed order.
        /// </summary>
        Image = 0,
        Details = 1,
        Connect = 2,
        Ebay = 3,
        Website = 4,
        Box = 5,
        Done = 6,
    }
}
