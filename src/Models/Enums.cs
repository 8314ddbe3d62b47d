namespace CardScanSeller.Models;

public enum CardStatus { Draft = 0, ReadyToList, Listed, Sold, Archived }

public enum ListingStatus
{
    NotListed = 0, DraftCreated, Published, Auction, Sold, Shipped, OutOfStock, Paused, Ended, Removed, Error
}

public enum CardSide { Front = 0, Back, Extra }

public enum ActivityType { Card = 0, Scan, Ai, Ebay, Website, Sale, Offer, Message, Error }
